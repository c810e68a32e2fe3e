/*
 * View model of a yes/no dialog. It holds the title, message and style for binding, and a command
 * that parses its parameter into Result and hides the dialog. DialogsManager.PromptYesNoDialog
 * reads Result after the dialog unloads. The properties raise no change notifications, so values
 * set after binding do not reach the view.
 */
using Jalvovik.WMS.Interfaces;
using MahApps.Metro.Controls.Dialogs;

namespace Jalvovik.WMS.ViewModel.Dialogs
{
    public class YesNoDialogViewModel
    {
        private DelegateCommand _closeDialogAndSetResultCommand;

        public DelegateCommand CloseDialogAndSetResultCommand
        {
            get
            {
                if (_closeDialogAndSetResultCommand == null)
                {
                    _closeDialogAndSetResultCommand = new DelegateCommand(CloseDialogAndSetResult);
                }

                return _closeDialogAndSetResultCommand;
            }
        }

        public CustomDialog CustomDialog { get; set; }
        public MahApps.Metro.Controls.MetroWindow Window { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public MessageDialogStyle MessageDialogStyle { get; set; }
        public bool Result { get; set; }

        public YesNoDialogViewModel(
            MahApps.Metro.Controls.MetroWindow window,
            CustomDialog customDialog,
            string title,
            string message,
            MessageDialogStyle messageDialogStyle)
        {
            Window = window;
            CustomDialog = customDialog;
            Title = title;
            Message = message;
            MessageDialogStyle = messageDialogStyle;
        }

        private void CloseDialogAndSetResult(object result)
        {
            // bool.Parse accepts "True" or "False" in any letter case and ignores surrounding
            // whitespace, so the parameter "true" gives true. Any other text throws
            // FormatException, and a null parameter fails at ToString.
            Result = bool.Parse(result.ToString());

            // The hide is not awaited. The waiting caller sees Result once the dialog has
            // unloaded.
            DialogManager.HideMetroDialogAsync(Window, CustomDialog);
        }
    }
}
