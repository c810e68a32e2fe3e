/*
 * Awaitable wrappers that show a MahApps dialog on the given window and return the choice made in
 * it. Each one builds the dialog, awaits ShowMetroDialogAsync, waits until the dialog unloads
 * after its view model hides it, and then reads the result from the dialog's DataContext. If the
 * DataContext were not the expected view-model type, the as-cast would give null and the property
 * read would throw.
 */
using Jalvovik.WMS.UserControls.Dialogs;
using MahApps.Metro.Controls.Dialogs;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Dialogs
{
    public static class DialogsManager
    {
        public static async Task<ERP.Database.Deposit> PromptDepositSelectionDialog(int currentDeposit, MahApps.Metro.Controls.MetroWindow window)
        {
            var depositSelectionDialog = new DepositSelectionDialog(currentDeposit, window);

            await DialogManager.ShowMetroDialogAsync(window, depositSelectionDialog);

            // Waiting only for the show would return before the user chooses, so the code also
            // waits for the unload.
            await depositSelectionDialog.WaitUntilUnloadedAsync();

            return (depositSelectionDialog.DataContext as DepositSelectionDialogViewModel).Deposit;
        }

        public static async Task<ERP.Database.DepositLoadingZone> PromptDepositLoadingZoneSelectionDialog(int currentDeposit, MahApps.Metro.Controls.MetroWindow window)
        {
            var depositLoadingZoneSelectionDialog = new DepositLoadingZoneSelectionDialog(currentDeposit, window);

            await DialogManager.ShowMetroDialogAsync(window, depositLoadingZoneSelectionDialog);

            await depositLoadingZoneSelectionDialog.WaitUntilUnloadedAsync();

            // Null when the user picks the Id -1 entry.
            return (depositLoadingZoneSelectionDialog.DataContext as DepositLoadingZoneSelectionDialogViewModel).DepositLoadingZone;
        }

        public static async Task<bool> PromptYesNoDialog(MahApps.Metro.Controls.MetroWindow window, string title, string message, MessageDialogStyle messageDialogStyle = MessageDialogStyle.AffirmativeAndNegative)
        {
            var yesNoDialog = new YesNoDialog(window, title, message, messageDialogStyle);

            await DialogManager.ShowMetroDialogAsync(window, yesNoDialog);

            await yesNoDialog.WaitUntilUnloadedAsync();

            // False if the dialog unloads without the command ever running, because Result keeps
            // its default.
            return (yesNoDialog.DataContext as YesNoDialogViewModel).Result;
        }
    }
}
