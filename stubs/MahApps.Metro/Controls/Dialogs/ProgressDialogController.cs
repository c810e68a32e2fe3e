// Stand-in for MahApps.Metro: ProgressDialogController drives a dialog opened by ShowProgressAsync from any thread.
using System.Threading.Tasks;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly MetroWindow _window;
        private readonly ProgressDialog _dialog;

        internal ProgressDialogController(MetroWindow window, ProgressDialog dialog)
        {
            _window = window;
            _dialog = dialog;
        }

        public void SetIndeterminate()
        {
            _dialog.Dispatcher.Invoke(() => _dialog.ProgressBar.IsIndeterminate = true);
        }

        public Task CloseAsync()
        {
            return _dialog.Dispatcher.Invoke(() => _window.HideMetroDialogAsync(_dialog));
        }
    }
}
