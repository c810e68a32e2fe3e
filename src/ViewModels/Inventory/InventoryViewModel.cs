/*
 * Hosts the inventory list and an inventory-reading control for a chosen id. Joining is enabled
 * only while no reading control is open, and while one is open the list's refresh timer is
 * stopped. The timer restarts when the reading control's close callback clears CurrentInventory.
 * This view model's own tick (interval 2) re-evaluates whether joining is allowed. Disposal tears
 * down the list view model and any open reading control.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.UserControls.Inventory;
using Jalvovik.WMS.ViewModel;
using ERP.Domain.Utilities.MathExtensions;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModels.Inventory
{
    public class InventoryViewModel : BaseContentViewModel
    {
        private DelegateCommand _joinInventoryCommand;
        private DelegateCommand _addCommand;
        private InventoriesViewModel _inventoriesViewModel;
        private InventoryReads _currentInventory;
        private bool disposedValue;

        public DelegateCommand JoinInventoryCommand
        {
            get
            {
                if (_joinInventoryCommand == null)
                {
                    // The command parameter is cast to int?, so it must be null or a boxed int.
                    _joinInventoryCommand = new DelegateCommand(param =>
                    {
                        JoinInventory((int?)param);
                    }, param =>
                    {
                        return CanJoinInventory((int?)param);
                    }
                    );
                }
                return _joinInventoryCommand;
            }
        }

        public DelegateCommand AddCommand
        {
            get
            {
                if (_addCommand == null)
                {
                    _addCommand = new DelegateCommand(param =>
                    {
                        Add();
                    }, param =>
                    {
                        return CanAdd();
                    }
                    );
                }
                return _addCommand;
            }
        }

        public InventoriesViewModel InventoriesViewModel
        {
            // Reading this property creates the list view model if none exists yet.
            get
            {
                if (_inventoriesViewModel == null)
                {
                    _inventoriesViewModel = new InventoriesViewModel();
                }
                return _inventoriesViewModel;
            }
            set
            {
                _inventoriesViewModel = value;
                NotifyPropertyChanged(nameof(InventoriesViewModel));
            }
        }

        public InventoryReads CurrentInventory
        {
            get
            {
                return _currentInventory;
            }
            set
            {
                _currentInventory = value;
                // Pauses or resumes list refreshing before bindings are notified of the new value.
                _manageValidationTick(_currentInventory);
                NotifyPropertyChanged(nameof(CurrentInventory));
            }
        }

        private void _manageValidationTick(InventoryReads inventoryReads)
        {
            // If the list view model was never created (or was cleared during disposal), there is
            // no timer to manage and the list is not created here.
            if (_inventoriesViewModel == null)
            {
                return;
            }

            if (inventoryReads == null)
            {
                if (!InventoriesViewModel.ValidatorTimer.IsEnabled)
                {
                    InventoriesViewModel.ValidatorTimer.Start();
                }
            }
            else
            {
                // Stopping the timer freezes the list while a reading is open, so it does not
                // refresh underneath the user.
                InventoriesViewModel.ValidatorTimer.Stop();
            }
        }

        public override Task OnValidationTickElapsed()
        {
            // Changes to CurrentInventory do not requery the join command themselves. This
            // periodic raise keeps its enabled state current.
            JoinInventoryCommand.RaiseCanExecuteChanged();
            return base.OnValidationTickElapsed();
        }

        public void JoinInventory(int? inventoryId)
        {
            // Value throws on null; the CanJoinInventory check prevents that when the command is
            // invoked through its binding. The callback disposes the reading view model and clears
            // CurrentInventory, which through the setter restarts the list timer.
            CurrentInventory = new InventoryReads(inventoryId.Value, () =>
            {
                if (CurrentInventory != null)
                {
                    (CurrentInventory.DataContext as InventoryReadsViewModel).Dispose();
                    CurrentInventory.DataContext = null;
                }
                CurrentInventory = null;
            }
            );
        }

        public bool CanJoinInventory(int? inventoryId)
        {
            // With no reading open, an id of null or 0 still blocks joining.
            return (CurrentInventory == null && !inventoryId.IsNullOrZero());
        }

        private bool CanAdd()
        {
            return true;
        }

        private void Add()
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Base cleanup runs first; the disposedValue guard makes a repeated call skip the
            // local teardown.
            base.Dispose(disposing);

            if (!disposedValue)
            {
                if (disposing)
                {
                    InventoriesViewModel.Dispose();
                    _inventoriesViewModel = null;
                    if (CurrentInventory != null)
                    {
                        (CurrentInventory.DataContext as BaseViewModel).Dispose();
                        CurrentInventory.DataContext = null;
                        // _inventoriesViewModel was nulled just above, so the setter's timer
                        // management returns early and no timer restarts during disposal.
                        CurrentInventory = null;
                    }
                }

                disposedValue = true;
            }
        }

        public InventoryViewModel() : base(validationTimerInterval: 2) { }
    }
}
