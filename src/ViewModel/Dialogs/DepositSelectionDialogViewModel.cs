/*
 * View model for a dialog that picks another deposit. The constructor starts loading the
 * UDC-handled, non-deleted deposits other than the current one. It first adds a Cancel entry that
 * has only Description set. Choosing an entry stores it in Deposit, including the Cancel entry,
 * which is not mapped to null, and hides the dialog. DialogsManager.PromptDepositSelectionDialog
 * reads Deposit after the dialog unloads.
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
    public class DepositSelectionDialogViewModel : BaseViewModel
    {
        private DelegateCommand _closeDialogAndSetResultCommand;

        public DelegateCommand CloseDialogAndSetResultCommand
        {
            get
            {
                if (_closeDialogAndSetResultCommand == null)
                {
                    // A null parameter passes the cast and leaves Deposit null.
                    _closeDialogAndSetResultCommand = new DelegateCommand(param => CloseDialogAndSetResult((Deposit)param));
                }

                return _closeDialogAndSetResultCommand;
            }
        }

        public CustomDialog CustomDialog { get; set; }
        public MahApps.Metro.Controls.MetroWindow Window { get; set; }
        public Deposit Deposit { get; set; }

        private ObservableCollection<Deposit> _deposits;

        public ObservableCollection<Deposit> Deposits
        {
            get
            {
                if (_deposits == null)
                {
                    _deposits = new ObservableCollection<Deposit>();
                }

                return _deposits;
            }
            set
            {
                _deposits = value;
                NotifyPropertyChanged(nameof(Deposits));
            }
        }

        public DepositSelectionDialogViewModel(
            int currentDepositId,
            MahApps.Metro.Controls.MetroWindow window,
            CustomDialog customDialog)
            : base(2)
        {
            Window = window;
            CustomDialog = customDialog;
            // The task is not awaited, so the constructor does not wait for the list to be filled.
            BuildDeposits(currentDepositId);
        }

        public async Task BuildDeposits(int currentDepositId)
        {
            await DatabaseContextManager.PerformSafeQuery(dbContext =>
            {
                var cancel = new Deposit()
                {
                    Description = Properties.Resources.Default_Actions_Cancel_Button_Text
                };

                // Added before the query results, so the inserts at index 0 below keep it last.
                Deposits.Add(cancel);

                foreach (Deposit deposit in dbContext.Deposits.Where(x => x.IsUdcHandled && !x.IsDeleted && x.Id != currentDepositId).ToList())
                {
                    // Inserting at the front reverses the query order. For example, results A, B
                    // give the list B, A, Cancel.
                    Deposits.Insert(0, deposit);
                }
            });
        }

        private void CloseDialogAndSetResult(Deposit deposit)
        {
            Deposit = deposit;

            // The hide is not awaited. The result is read by the caller once the dialog unloads.
            DialogManager.HideMetroDialogAsync(Window, CustomDialog);
        }
    }
}
