/*
 * Represents one machine in the fresh pallets view and keeps its production orders, each with its
 * pallets, in step with the latest database rows. GetMachineOrders turns raw pallet rows into
 * order items. LoadMachineOrders merges those items into the existing MachineOrders collection
 * rather than replacing it, so bound views keep the items that did not change. StartLoading and
 * EndLoading set IsLoading on the UI thread around a refresh, and EndLoading also announces the
 * pallet totals, which are computed on read.
 */
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.FreshPallets
{
    public class MachineItem : BaseViewModel
    {
        /// <summary>
        /// The buffer view model is only stored and exposed here; none of this class's own methods
        /// use it.
        /// </summary>
        public MachineItem(int machineId, string code, string description, BufferViewModel bufferViewModel) : base(-1)
        {
            this.Id = machineId;
            this.Code = code;
            this.Description = description;
            this.BufferViewModel = bufferViewModel;
        }

        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }

        bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        private ObservableCollection<MachineOrderItem> _machineOrders;
        /// <summary>
        /// Each total counts the pallets of one status across all orders and is prefixed with "x ",
        /// so three matching pallets give "x 3". Views see new values only when EndLoading raises
        /// their notifications.
        /// </summary>
        public string TotalPalletsString => $"x {MachineOrders.SelectMany(x => x.MachinePallets).Where(x => x.Status == ERP.Domain.Helpers.PalletPreparationStatus.Preparing).Count()}";
        public string TotalExpectedPalletsString => $"x {MachineOrders.SelectMany(x => x.MachinePallets).Where(x => x.Status == ERP.Domain.Helpers.PalletPreparationStatus.Expected).Count()}";
        public string TotalSuspendedPalletsString => $"x {MachineOrders.SelectMany(x => x.MachinePallets).Where(x => x.Status == ERP.Domain.Helpers.PalletPreparationStatus.Suspended).Count()}";
        public string TotalPreparationPalletsString => $"x {MachineOrders.SelectMany(x => x.MachinePallets).Where(x => x.Status == ERP.Domain.Helpers.PalletPreparationStatus.Ready).Count()}";
        public ObservableCollection<MachineOrderItem> MachineOrders
        {
            get
            {
                if (_machineOrders == null)
                {
                    _machineOrders = new ObservableCollection<MachineOrderItem>();
                }
                return _machineOrders;
            }
        }

        public BufferViewModel BufferViewModel { get; set; }

        /// <summary>
        /// The flag is not set when no main window exists, but the fixed 200 ms delay applies in
        /// either case.
        /// </summary>
        public async Task StartLoading()
        {
            if (System.Windows.Application.Current.MainWindow != null)
            {
                System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    this.IsLoading = true;
                });
            }
            await Task.Delay(200);
        }

        /// <summary>
        /// Clears the flag and raises the four totals and MachineOrders in a single dispatcher
        /// call, so the counts refresh after a merge. Nothing happens when there is no main window.
        /// </summary>
        public async Task EndLoading()
        {
            if (System.Windows.Application.Current.MainWindow != null)
            {
                System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    this.IsLoading = false;
                    NotifyPropertyChanged(nameof(TotalPalletsString));
                    NotifyPropertyChanged(nameof(TotalSuspendedPalletsString));
                    NotifyPropertyChanged(nameof(TotalPreparationPalletsString));
                    NotifyPropertyChanged(nameof(TotalExpectedPalletsString));
                    NotifyPropertyChanged(nameof(MachineOrders));
                });
            }
        }

        /// <summary>
        /// Merges by order number, then by pallet SSCC within each order. Orders missing from the
        /// new list are removed first. New orders are appended in descending pallet count, after
        /// the orders that were kept.
        /// </summary>
        public async Task LoadMachineOrders(List<MachineOrderItem> machineOrderItems)
        {
            try
            {
                foreach (var item in this.MachineOrders.Where(x => !machineOrderItems.Select(y => y.OrderNumber).Contains(x.OrderNumber)).ToList())
                {
                    this.MachineOrders.Remove(item);
                }

                foreach (var machineOrderItem in machineOrderItems.OrderByDescending(x => x.MachinePallets.Count))
                {
                    if (!this.MachineOrders.Select(x => x.OrderNumber).Contains(machineOrderItem.OrderNumber))
                    {
                        // Yields briefly before each new order is added.
                        await Task.Delay(1);
                        this.MachineOrders.Add(machineOrderItem);
                    }
                    else
                    {
                        // For an existing order, pallets whose SSCC is no longer present are
                        // dropped and new pallets are added. A kept pallet is replaced by the
                        // incoming instance when its status differs. For example, existing A
                        // (Preparing) and B with incoming A (Ready) and C leave the new A followed
                        // by C, and B is gone.
                        foreach (var machinePallet in this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Where(x => !machineOrderItem.MachinePallets.Select(y => y.Pallet.Sscc).Contains(x.Pallet.Sscc)).ToList())
                        {
                            this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Remove(machinePallet);
                        }
                        foreach (var pallet in machineOrderItem.MachinePallets)
                        {
                            if (!this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Select(x => x.Pallet.Sscc).Contains(pallet.Pallet.Sscc))
                                this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Add(pallet);

                            // A pallet added just above is found here as itself, so its status
                            // matches and it is not replaced a second time.
                            if (this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Select(x => x.Pallet.Sscc).Contains(pallet.Pallet.Sscc))
                            {
                                var existingMachinePallet = this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.FirstOrDefault(x => x.Pallet.Sscc == pallet.Pallet.Sscc);
                                if (existingMachinePallet.Status != pallet.Status)
                                {
                                    this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Remove(existingMachinePallet);
                                    this.MachineOrders.First(x => x.OrderNumber == machineOrderItem.OrderNumber).MachinePallets.Add(pallet);
                                }
                            }
                        }
                    }
                }
                await EndLoading();
            }
            catch (Exception e)
            {
                Debug.WriteLine("EXCEPTION!");
                Debug.WriteLine(e);
                await EndLoading();
            }
        }

        public async Task<List<MachineOrderItem>> GetMachineOrders(IEnumerable<WMS_GetPostMachinePalletsResult> machinePallets)
        {
            List<MachineOrderItem> machineOrders = new List<MachineOrderItem>();
            // Groups the rows by production order row id. The order fields come from the first row
            // of each group. Each row becomes a Pallet, with IsExpected mapped to IsGhostProduced
            // and IsSuspended kept on a new inbound transaction row.
            foreach (var group in machinePallets.GroupBy(x => x.ProductionOrderRowId).ToList())
            {
                // The row number is padded to two digits, so document 123 row 4 reads "123.04";
                // this key is what LoadMachineOrders matches orders on.
                MachineOrderItem machineOrderItem = new MachineOrderItem($"{group.First().DocumentNumber}.{group.First().RowNumber:00}", group.First().CustomerCode, group.First().CustomerName1, group.First().ProductCode, group.First().ProductDescription, group.Select(y => new Pallet()
                {
                    Sscc = y.Sscc,
                    ExternalReference = y.ExternalReference,
                    Quantity = y.Quantity,
                    Sequence = y.Sequence,
                    ProductionDateTime = y.ProductionDateTime,
                    PreparationStart = y.PreparationStart,
                    IsGhostProduced = y.IsExpected,
                    InboundProductTransactionRow = new ProductTransactionRow()
                    {
                        IsSuspended = y.IsSuspended
                    }
                }).ToList());
                machineOrders.Add(machineOrderItem);
            }

            return machineOrders;
        }
    }
}
