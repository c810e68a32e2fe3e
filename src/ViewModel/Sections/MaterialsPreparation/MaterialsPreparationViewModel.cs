/*
 * Lists the machines of the session's deposit for materials preparation and tracks which one is
 * being managed. Each validation tick queries the deposit locations and turns each distinct
 * machine into a MachinePreparationItem, which shares the BufferViewModel obtained from the
 * supplied delegate. Each item is appended to Machines. ManageMachineCommand toggles the
 * selection, and TransitionIndex mirrors that selection for the view. Disposal disposes every
 * listed item and then drops the collection.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using ERP.Domain;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.MaterialsPreparation
{
    public class MaterialsPreparationViewModel : BaseContentViewModel
    {
        private DelegateCommand _manageMachineCommand;

        /// <summary>
        /// Backing field for Machines, created lazily there and set back to null on disposal.
        /// </summary>
        public ObservableCollection<MachinePreparationItem> _machines;

        public DelegateCommand ManageMachineCommand
        {
            get
            {
                if (_manageMachineCommand == null)
                {
                    // The lambda casts its parameter to MachinePreparationItem, so the command
                    // expects that item as its argument.
                    _manageMachineCommand = new DelegateCommand(param => ManageMachine((MachinePreparationItem)param));
                }

                return _manageMachineCommand;
            }
        }

        /// <summary>
        /// Returns 0 while nothing is selected and 1 while a machine is selected. It has no setter
        /// of its own, so ManageMachine raises its change notification by hand.
        /// </summary>
        public int TransitionIndex
        {
            get
            {
                if (SelectedMachineItem == null)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
        }

        public MachinePreparationItem SelectedMachineItem { get; set; }

        private void ManageMachine(MachinePreparationItem param)
        {
            // Acts as a toggle. With no selection the given item becomes selected; with any
            // selection the call clears it, even if a different item is passed.
            if (SelectedMachineItem == null)
            {
                SelectedMachineItem = param;

                NotifyPropertyChanged("SelectedMachineItem");
                NotifyPropertyChanged("TransitionIndex");
            }
            else
            {
                SelectedMachineItem = null;
                NotifyPropertyChanged("SelectedMachineItem");
                NotifyPropertyChanged("TransitionIndex");
            }
        }

        public ObservableCollection<MachinePreparationItem> Machines
        {
            get
            {
                if (_machines == null)
                {
                    _machines = new ObservableCollection<MachinePreparationItem>();
                }

                return _machines;   
            }
        }


        public Func<BufferViewModel> GetBufferViewModel { get; set; }

        /// <summary>
        /// Invokes the delegate on every read, so each access can return a different instance.
        /// </summary>
        public BufferViewModel BufferViewModel => GetBufferViewModel();

        public MaterialsPreparationViewModel(Func<BufferViewModel> getBufferViewModel) : base(-1)
        {
            // Assigned before PerformFirstTick, because reading BufferViewModel while the delegate
            // is null throws NullReferenceException.
            GetBufferViewModel = getBufferViewModel;
            PerformFirstTick();
        }


        public override async Task OnValidationTickElapsed()
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                // A new context is opened each time the strategy runs the lambda, and it is
                // disposed when that run ends.
                using (var _db = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // Only non-deleted locations in the session deposit that have the location
                    // type "Post-Macchina" and a machine are included. Distinct over the Id, Code
                    // and Description projection makes a machine with several such locations
                    // appear once per query.
                    var machines = await _db.DepositLocations
                                            .Where(x => x.DepositId == WMSSessionInfos.DepositId &&
                                                        !x.IsDeleted &&
                                                        x.LocationTypeIdComboBoxItem.Name == "Post-Macchina" && 
                                                        x.MachineId != null)
                                            .Select(x => new { Id = x.Machine.Id, Code = x.Machine.Code, Description = x.Machine.Description })
                                            .Distinct().ToListAsync();

                    foreach (var machine in machines)
                    {
                        Machines.Add(new MachinePreparationItem(machine.Id, machine.Code, machine.Description, BufferViewModel));
                    }
                }
            }, CancellationToken.None);
        }

        #region IDisposable Support
        private bool disposedValue = false; // Per rilevare chiamate ridondanti

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed on every call, before the guard below.
            base.Dispose(disposing);

            if (!disposedValue)
            {
                // Items are disposed only on explicit disposal. The field is then set to null, so
                // a later read of Machines creates a new empty collection.
                if (disposing)
                {
                    foreach (var machine in Machines)
                    {
                        machine.Dispose();
                    }

                    Machines.Clear();
                    _machines = null;
                }

                disposedValue = true;
            }
        }
        #endregion
    }
}
