// Stand-in for MahApps.Metro: the metro dialog behind ShowProgressAsync, a message over a progress bar and, when cancelable, a button that closes it.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    internal class ProgressDialog : BaseMetroDialog
    {
        internal ProgressBar ProgressBar { get; }

        internal ProgressDialog(MetroWindow window, string title, string message, bool isCancelable, MetroDialogSettings settings)
        {
            Title = title;
            ProgressBar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 0, 0) };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(ProgressBar);

            if (isCancelable)
            {
                var cancel = new Button
                {
                    Content = settings.NegativeButtonText,
                    IsCancel = true,
                    MinWidth = 80,
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                cancel.Click += (sender, e) => window.HideMetroDialogAsync(this);
                panel.Children.Add(cancel);
            }

            Content = panel;
        }
    }
}
