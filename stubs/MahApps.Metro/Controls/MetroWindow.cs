// Stand-in for MahApps.Metro: MetroWindow is a WPF Window that shows its RightWindowCommands in a strip above the content and hosts metro dialogs in a layer over the content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using MahApps.Metro.Controls.Dialogs;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

        private Grid _dialogLayer;

        public WindowCommands RightWindowCommands
        {
            get => (WindowCommands)GetValue(RightWindowCommandsProperty);
            set => SetValue(RightWindowCommandsProperty, value);
        }

        public MetroWindow()
        {
            var commands = new FrameworkElementFactory(typeof(ContentPresenter));
            commands.SetValue(DockPanel.DockProperty, Dock.Top);
            commands.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            commands.SetBinding(ContentPresenter.ContentProperty,
                new Binding(nameof(RightWindowCommands)) { RelativeSource = RelativeSource.TemplatedParent });

            var body = new FrameworkElementFactory(typeof(DockPanel));
            body.AppendChild(commands);
            body.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            // Dialogs are stacked in this layer; its translucent background keeps clicks off the content.
            var dialogLayer = new FrameworkElementFactory(typeof(Grid), "PART_DialogLayer");
            dialogLayer.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            dialogLayer.SetValue(VisibilityProperty, Visibility.Collapsed);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(body);
            root.AppendChild(dialogLayer);

            var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
            adorner.AppendChild(root);

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
            border.AppendChild(adorner);

            Template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = border };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _dialogLayer = (Grid)GetTemplateChild("PART_DialogLayer");
        }

        internal void AddDialog(BaseMetroDialog dialog)
        {
            ApplyTemplate();
            _dialogLayer.Children.Add(dialog);
            _dialogLayer.Visibility = Visibility.Visible;
        }

        internal void RemoveDialog(BaseMetroDialog dialog)
        {
            ApplyTemplate();
            _dialogLayer.Children.Remove(dialog);

            if (_dialogLayer.Children.Count == 0)
            {
                _dialogLayer.Visibility = Visibility.Collapsed;
            }
        }
    }
}
