/*
 * Drives the fresh pallets view. It loads the production machines of the session's deposit once,
 * then on each validation tick reads the pallets at those machines and merges them into each
 * MachineItem. The constructor starts Initialize, which loads the machines before running the
 * first tick and reports any error as an error notification. Each machine receives the buffer view
 * model from the supplied factory when it is loaded. Selecting a machine toggles
 * SelectedMachineItem, and TransitionIndex follows that selection.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.UserControls.Sections.FreshPallets;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components.NotificationAlert;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.FreshPallets
{
    public class FreshPalletsViewModel : BaseContentViewModel
    {
        public DelegateCommand OpenDetailsCommand
        {
            get
            {
                if (_openDetailsCommand == null)
                {
                    // The command parameter is cast directly to MachineOrderItem, so the command
                    // must be bound to one.
                    _openDetailsCommand = new DelegateCommand(param => OpenDetail((MachineOrderItem)param));
                }
                return _openDetailsCommand;
            }
        }
        private DelegateCommand _openDetailsCommand;

        public DelegateCommand ManageMachineCommand
        {
            get
            {
                if (_manageMachineCommand == null)
                {
                    _manageMachineCommand = new DelegateCommand(param => ManageMachine((MachineItem)param));
                }
                return _manageMachineCommand;
            }
        }
        private DelegateCommand _manageMachineCommand;

        private bool disposedValue;

        /// <summary>
        /// This is 0 when no machine is selected and 1 otherwise. It is computed on read, so
        /// ManageMachine must raise its notification explicitly.
        /// </summary>
        public int TransitionIndex => SelectedMachineItem == null ? 0 : 1;

        public MachineItem SelectedMachineItem { get; set; }

        /// <summary>
        /// Acts as a toggle: with nothing selected it selects param, and with any machine selected
        /// it clears the selection whatever param is.
        /// </summary>
        private void ManageMachine(MachineItem param)
        {
            if (SelectedMachineItem == null)
            {
                SelectedMachineItem = param;
                NotifyPropertyChanged(nameof(SelectedMachineItem));
                NotifyPropertyChanged(nameof(TransitionIndex));
            }
            else
            {
                SelectedMachineItem = null;
                NotifyPropertyChanged(nameof(SelectedMachineItem));
                NotifyPropertyChanged(nameof(TransitionIndex));
            }
        }

        private async Task OpenDetail(MachineOrderItem param)
        {
            // Shows the detail inside the dialog host named LocationDetail and completes when that
            // dialog closes.
            await MaterialDesignThemes.Wpf.DialogHost.Show(new FreshPalletsDetail(param), "LocationDetail");
        }

        public CancellationTokenSource CancellationTokenSource { get => _cancellationTokenSource ?? (_cancellationTokenSource = new CancellationTokenSource()); set => _cancellationTokenSource = value; }
        CancellationTokenSource _cancellationTokenSource;

        public ObservableCollection<MachineItem> Machines
        {
            get
            {
                if (_machines == null)
                {
                    _machines = new ObservableCollection<MachineItem>();
                }
                return _machines;
            }
        }
        public ObservableCollection<MachineItem> _machines;

        public Func<BufferViewModel> GetBufferViewModel { get; set; }
        /// <summary>
        /// Calls the factory on every read, so the instance returned depends on the factory and is
        /// not cached here.
        /// </summary>
        public BufferViewModel BufferViewModel => this.GetBufferViewModel();

        CancellationToken _currentCancellationToken = CancellationToken.None;

        /// <summary>
        /// Initialize is started but not awaited, so the constructor returns before the machines
        /// are loaded; errors are caught inside Initialize.
        /// </summary>
        public FreshPalletsViewModel(Func<BufferViewModel> getBufferViewModel) : base(10)
        {
            this.GetBufferViewModel = getBufferViewModel;
            Initialize();
        }

        /// <summary>
        /// Order matters here: PerformFirstTick runs only after LoadMachines, otherwise the tick
        /// would find no machines and return at once.
        /// </summary>
        public async Task Initialize()
        {
            try
            {
                await LoadMachines();
                await PerformFirstTick();
            }
            catch (Exception ex)
            {
                NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
            }
        }

        /// <summary>
        /// Adds one MachineItem per machine returned for the session's deposit, using a new
        /// database context inside the execution strategy.
        /// </summary>
        public async Task LoadMachines()
        {
            var cancellationToken = new CancellationToken();
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                var machinesResult = await dbContext.WMS_GetPostMachinesAsync(WMSSessionInfos.DepositId, CancellationToken.None);
                foreach (var machine in machinesResult)
                {
                    this.Machines.Add(new MachineItem(machine.Id, machine.Code, machine.Description, this.BufferViewModel));
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Nothing happens until machines exist. Machines that already show orders get their
        /// loading flag set first. After a short pause, all pallets for the deposit are read in one
        /// query and split by MachineId, so a machine with no rows receives an empty list and loses
        /// all its orders.
        /// </summary>
        public override async Task OnValidationTickElapsed()
        {
            if (!this.Machines.Any())
                return;

            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);

                foreach (var machine in this.Machines.Where(x => x.MachineOrders.Any()))
                    await machine.StartLoading();

                await Task.Delay(200);

                var machinesPallets = await dbContext.WMS_GetPostMachinePalletsAsync(WMSSessionInfos.DepositId, CancellationToken.None);
                var expectedPallets = new List<WMS_GetPostMachinePalletsResult>();
                // Expected pallets are queried only when the licence's customer company code
                // equals this fixed value. Otherwise the list stays empty and only the machine
                // pallets are used.
                if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX")
                    expectedPallets = await dbContext.WMS_GetPostMachineExpectedPalletsAsync(WMSSessionInfos.DepositId, CancellationToken.None);

                var allPallets = machinesPallets.Concat(expectedPallets).ToList();

                foreach (var machine in this.Machines)
                {
                    var machineOrderItems = await machine.GetMachineOrders(allPallets.Where(x => x.MachineId == machine.Id));
                    await machine.LoadMachineOrders(machineOrderItems);
                }
            }, CancellationToken.None);

        }

        #region IDisposable Support

        /// <summary>
        /// Base disposal runs on every call. The guard protects only the machine cleanup, which
        /// disposes each machine and drops the collection, so a later read of Machines returns a
        /// new empty one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var item in this.Machines)
                        item.Dispose();

                    this.Machines.Clear();
                    _machines = null;
                }

                disposedValue = true;
            }
        }

        #endregion

    }
}
