/*
 * View model for a dialog that picks a loading zone within a deposit. The constructor starts
 * filling DepositLoadingZones with the deposit's non-deleted zones, followed by a synthetic entry
 * with Id -1 whose Code is a resource text. The command stores the chosen zone, turns the -1 entry
 * into null and hides the dialog. DialogsManager.PromptDepositLoadingZoneSelectionDialog waits for
 * the dialog to unload and then reads DepositLoadingZone.
 */
using Jalvovik.WMS.Interfaces;
using ERP.Database;
using ERP.Domain;
using MahApps.Metro.Controls.Dialogs;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Dialogs
{
    public class DepositLoadingZoneSelectionDialogViewModel : BaseViewModel
    {
        private DelegateCommand _closeDialogAndSetResultCommand;

        public DelegateCommand CloseDialogAndSetResultCommand
        {
            get
            {
                if (_closeDialogAndSetResultCommand == null)
                {
                    // The command parameter must be a DepositLoadingZone. Any other type makes the
                    // cast throw. A null parameter passes the cast but fails when the handler
                    // reads Id.
                    _closeDialogAndSetResultCommand = new DelegateCommand(param => CloseDialogAndSetResult((DepositLoadingZone)param));
                }

                return _closeDialogAndSetResultCommand;
            }
        }

        public CustomDialog CustomDialog { get; set; }
        public MahApps.Metro.Controls.MetroWindow Window { get; set; }
        public DepositLoadingZone DepositLoadingZone { get; set; }

        private ObservableCollection<DepositLoadingZone> _depositLoadingZones;

        public ObservableCollection<DepositLoadingZone> DepositLoadingZones
        {
            get
            {
                if (_depositLoadingZones == null)
                {
                    _depositLoadingZones = new ObservableCollection<DepositLoadingZone>();
                }

                return _depositLoadingZones;
            }
            set
            {
                _depositLoadingZones = value;
                NotifyPropertyChanged(nameof(DepositLoadingZones));
            }
        }

        public DepositLoadingZoneSelectionDialogViewModel(
            int currentDepositId,
            MahApps.Metro.Controls.MetroWindow window,
            CustomDialog customDialog)
            : base(2)
        {
            Window = window;
            CustomDialog = customDialog;
            // The returned task is not awaited, so the constructor does not wait for the zones.
            // Items appear in the collection as they are added.
            BuildDepositLoadingZones(currentDepositId);
        }

        public async Task BuildDepositLoadingZones(int currentDepositId)
        {
            await DatabaseContextManager.PerformSafeQuery(dbContext =>
            {
                var emptyDepositLoadingZone = new DepositLoadingZone()
                {
                    Code = Properties.Resources.DepositSelectionDialog_NoDeposit_UdcToUdcMove_Button_Content
                };
                // Id -1 marks the extra entry so that CloseDialogAndSetResult can map it back to
                // null.
                emptyDepositLoadingZone.Id = -1;

                // ToList runs the query fully before any item is added to the bound collection.
                foreach (DepositLoadingZone depositLoadingZone in dbContext.DepositLoadingZones.Where(x => !x.IsDeleted && x.DepositId == currentDepositId).ToList())
                {
                    DepositLoadingZones.Add(depositLoadingZone);
                }

                // Added after the query results, so the extra entry is always last in the list.
                DepositLoadingZones.Add(emptyDepositLoadingZone);
            });
        }

        private void CloseDialogAndSetResult(DepositLoadingZone depositLoadingZone)
        {
            DepositLoadingZone = depositLoadingZone;

            // For example, choosing the extra entry gives DepositLoadingZone = null, and choosing
            // a zone with Id 7 keeps that zone.
            if (depositLoadingZone.Id == -1)
            {
                DepositLoadingZone = null;
            }

            // The hide is not awaited. The caller learns the result by waiting for the dialog to
            // unload.
            DialogManager.HideMetroDialogAsync(Window, CustomDialog);
        }
    }
}
