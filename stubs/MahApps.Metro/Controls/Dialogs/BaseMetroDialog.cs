// Stand-in for MahApps.Metro: BaseMetroDialog is a ContentControl shown as a titled band across a MetroWindow's dialog layer.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MahApps.Metro.Controls.Dialogs
{
    public abstract class BaseMetroDialog : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(BaseMetroDialog));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        protected BaseMetroDialog()
        {
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetValue(DockPanel.DockProperty, Dock.Top);
            title.SetValue(TextBlock.FontSizeProperty, 22.0);
            title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            title.SetValue(MarginProperty, new Thickness(0, 0, 0, 12));
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { RelativeSource = RelativeSource.TemplatedParent });

            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(title);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var band = new FrameworkElementFactory(typeof(Border));
            band.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            band.SetValue(Border.PaddingProperty, new Thickness(24));
            band.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            band.AppendChild(panel);

            Template = new ControlTemplate(typeof(BaseMetroDialog)) { VisualTree = band };
        }

        /// <summary>
        /// Completes when the dialog leaves the visual tree (after HideMetroDialogAsync), or at once when it is not shown.
        /// </summary>
        public Task WaitUntilUnloadedAsync()
        {
            var unloaded = new TaskCompletionSource<object>();

            if (!IsLoaded)
            {
                unloaded.SetResult(null);
                return unloaded.Task;
            }

            RoutedEventHandler handler = null;
            handler = (sender, e) =>
            {
                Unloaded -= handler;
                unloaded.SetResult(null);
            };
            Unloaded += handler;

            return unloaded.Task;
        }
    }
}
