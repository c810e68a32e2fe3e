/*
 * Holds one machine's list of orders to prepare and keeps it in step with the views database on
 * each validation tick. Each load reads the machine's rows and groups them into orders. It then
 * merges the result into the existing MachineOrders collection instead of replacing it, removing
 * missing orders and materials and adding new ones. A cancellation token field marks a load in
 * progress: a new load cancels the previous source when the field is still set. After a successful
 * merge the derived properties IsLate and ProductTypesRecap are announced. Each loaded material
 * gets a callback that writes its prepared flag back to the ERP reservation row.
 */
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using ERP.Database.Views;
using ERP.Domain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Jalvovik.WMS.ViewModel.Sections.MaterialsPreparation
{
    public class MachinePreparationItem : BaseViewModel
    {
        #region Public Fields

        /// <summary>
        /// Set through the main window dispatcher while a load runs, so the binding is updated on
        /// the UI thread.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Recomputed on each read across every material of every order. For example, orders with 3
        /// and 2 materials of type A give {A: 5}. A change notification is raised only at the end
        /// of a successful load.
        /// </summary>
        public Dictionary<string, int> ProductTypesRecap
        {
            get
            {
                return MachineOrders.SelectMany(x => x.Materials)
                                                .GroupBy(x => x.ProductType)
                                                .ToDictionary(x => x.Key, x => x.Count());
            }
        }

        /// <summary>
        /// Created lazily. The load sets the backing field to null after cancelling, so the next
        /// read yields a fresh, uncancelled source.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource
        {
            get
            {
                if (_cancellationTokenSource == null)
                    _cancellationTokenSource = new CancellationTokenSource();

                return _cancellationTokenSource;
            }
            set => _cancellationTokenSource = value;
        }

        /// <summary>
        /// Created once and never replaced, so bindings keep the same instance across loads.
        /// </summary>
        public ObservableCollection<MachineOrderPreparationItem> MachineOrders
        {
            get
            {
                if (_machineOrders == null)
                    _machineOrders = new ObservableCollection<MachineOrderPreparationItem>();

                return _machineOrders;
            }
        }

        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// True as soon as any single order is within its 20-minute window.
        /// </summary>
        public bool IsLate
        {
            get
            {
                return MachineOrders.Any(x => x.IsLate);
            }
        }
        public BufferViewModel BufferViewModel { get; set; }

        #endregion Public Fields

        #region Private Fields

        private bool _isLoading;
        private CancellationTokenSource _cancellationTokenSource;
        private ObservableCollection<MachineOrderPreparationItem> _machineOrders;

        /// <summary>
        /// None means no load is pending. It is set when a load starts and reset only after a
        /// successful merge.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;

        #endregion Private Fields

        #region Public Constructors

        public MachinePreparationItem(int machineId, string code, string description, BufferViewModel bufferViewModel) : base(10)
        {
            Id = machineId;
            Code = code;
            Description = description;
            BufferViewModel = bufferViewModel;

            PerformFirstTick();
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Every tick triggers a full reload and merge.
        /// </summary>
        public override async Task OnValidationTickElapsed()
        {
            await LoadMachineOrderPreparationItems();
        }

        public async Task LoadMachineOrderPreparationItems()
        {
            // A token still set means an earlier load has not finished or ended in an exception.
            // Its source is cancelled and disposed before a new one is created.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            if (Application.Current.MainWindow != null)
                Application.Current.MainWindow.Dispatcher.Invoke(new Action(() => { IsLoading = true; }));

            await Task.Delay(200);

            // Read after the delay, so the token comes from the new source.
            _currentCancellationToken = CancellationTokenSource.Token;

            try
            {

                List<MachineOrderPreparationItem> locationOrderItems = await _loadMachineOrderPreparationItems(_currentCancellationToken);

                // The list is materialised first, because removing items while enumerating
                // MachineOrders would throw.
                foreach (MachineOrderPreparationItem deleteItem in MachineOrders.Where(x => !locationOrderItems.Select(y => y.OrderNumber).Contains(x.OrderNumber)).ToList())
                    MachineOrders.Remove(deleteItem);

                // New orders are appended in descending material count: fresh orders with 5 and 2
                // materials are added in that order. Existing orders keep their positions.
                foreach (MachineOrderPreparationItem locationOrderItem in locationOrderItems.OrderByDescending(x => x.Materials.Count))
                {
                    if (MachineOrders.Select(x => x.OrderNumber).Contains(locationOrderItem.OrderNumber))
                    {
                        // The saved order keeps its original header fields and StartTime. Only its
                        // Materials are synchronised.
                        MachineOrderPreparationItem savedLocationOrderItem = MachineOrders.First(x => x.OrderNumber == locationOrderItem.OrderNumber);

                        foreach (WMS_MaterialPreparationItem material in savedLocationOrderItem.Materials.Where(x => !locationOrderItem.Materials.Select(y => y.Id).Contains(x.Id)).ToList())
                            savedLocationOrderItem.Materials.Remove(material);

                        // Existing material objects are kept rather than replaced, so changed
                        // values in the fresh copy are not applied. The IsLate notification is
                        // raised once per existing material.
                        foreach (WMS_MaterialPreparationItem material in locationOrderItem.Materials)
                        {
                            if (!savedLocationOrderItem.Materials.Select(x => x.Id).Contains(material.Id))
                                savedLocationOrderItem.Materials.Add(material);
                            else
                                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                                {
                                    savedLocationOrderItem.NotifyPropertyChanged(nameof(MachineOrderPreparationItem.IsLate));
                                });
                        }

                        continue;
                    }

                    await Task.Delay(1);

                    MachineOrders.Add(locationOrderItem);
                }

                // Marks the load as complete, so the next call creates no cancellation.
                _currentCancellationToken = CancellationToken.None;

                if (Application.Current.MainWindow != null)
                    Application.Current.MainWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        IsLoading = false;
                        NotifyPropertyChanged(nameof(ProductTypesRecap));
                        NotifyPropertyChanged(nameof(IsLate));
                        NotifyPropertyChanged(nameof(MachineOrders));
                    }));
            }
            catch (Exception)
            {
                if (Application.Current.MainWindow != null)
                    Application.Current.MainWindow.Dispatcher.Invoke(new Action(() => { IsLoading = false; }));
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Selects this machine's view rows and groups them by production order row id. Each group
        /// builds one order item, taking the header fields from the group's first row: three rows
        /// sharing an id give one order with three materials. The query runs inside
        /// WMSExecutionStrategy and receives the same cancellation token.
        /// </summary>
        private async Task<List<MachineOrderPreparationItem>> _loadMachineOrderPreparationItems(CancellationToken cancellationToken)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (ViewsDbContext viewsDb = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                {
                    var materialLoadUnitItems = await viewsDb.WMS_MaterialsPreparation.Where(x => x.MachineId == Id)
                                                                                      .Select(x => new { ProductionOrderRowId = x.ProductionOrderRowId, OrderFullName = x.OrderFullName, CustomerCode = x.CustomerCode, CustomerName1 = x.CustomerName1, ProductCode = x.ProductCode, ProductDescription = x.Description1, StartTime = x.StartTime, Material = x })
                                                                                      .GroupBy(x => x.ProductionOrderRowId)
                                                                                      .ToListAsync(cancellationToken);

                    List<MachineOrderPreparationItem> locationOrderItems = new List<MachineOrderPreparationItem>();

                    foreach (var materialLoadUnit in materialLoadUnitItems)
                    {

                        MachineOrderPreparationItem machineOrderPreparationItem = new MachineOrderPreparationItem(
                            materialLoadUnit.First().OrderFullName,
                            materialLoadUnit.First().CustomerCode,
                            materialLoadUnit.First().CustomerName1,
                            materialLoadUnit.First().ProductCode,
                            materialLoadUnit.First().ProductDescription,
                            materialLoadUnit.First().StartTime,
                            materialLoadUnit.Select(y => y.Material).ToList());

                        // Connects each material to the persistence callback so that toggling its
                        // prepared state updates the database.
                        foreach (WMS_MaterialPreparationItem material in machineOrderPreparationItem.Materials)
                            material.OnIsPreparedChanged = _onIsPreparedChanged;

                        locationOrderItems.Add(machineOrderPreparationItem);
                    }

                    return locationOrderItems;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Runs synchronously through WMSExecutionStrategy with its own ERP context. It returns
        /// false when no reservation row has the given id. Otherwise it returns true when
        /// SaveChanges returns anything other than -1.
        /// </summary>
        private bool _onIsPreparedChanged(int reservationRowId, bool newValue)
        {
            return new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
            {
                using (ErpDatabaseContainer db = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    ReservationRow reservationRow = db.ReservationRows.Where(x => x.Id == reservationRowId).FirstOrDefault();

                    if (reservationRow != null)
                    {
                        reservationRow.IsPrepared = newValue;

                        if (db.SaveChanges() != -1)
                            return true;
                    }
                }

                return false;
            });
        }

        #endregion Private Methods
    }
}
