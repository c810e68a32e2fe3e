// Stand-in for MaterialDesignThemes.Wpf: DialogHost shows its content and, while a dialog is open, the dialog content centred over a shaded layer; Show/Close find the host by Identifier.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        /// <summary>
        /// Executed from inside the dialog content: closes the dialog with the command parameter as result.
        /// </summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

        /// <summary>
        /// IsOpen and DialogContent are read-only here and change only through Show and Close; in
        /// the library both are public settable properties, and setting IsOpen to true opens the
        /// dialog.
        /// </summary>
        private static readonly DependencyPropertyKey IsOpenPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

        public static readonly DependencyProperty IsOpenProperty = IsOpenPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey DialogContentPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty DialogContentProperty = DialogContentPropertyKey.DependencyProperty;

        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        private TaskCompletionSource<object> _session;
        private DialogClosingEventHandler _closingEventHandler;

        /// <summary>
        /// Matched by Show and Close; when not set, the host's Name is used.
        /// </summary>
        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            private set => SetValue(IsOpenPropertyKey, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            private set => SetValue(DialogContentPropertyKey, value);
        }

        public DialogHost()
        {
            var dialogContent = new FrameworkElementFactory(typeof(ContentPresenter));
            dialogContent.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { RelativeSource = RelativeSource.TemplatedParent });

            var card = new FrameworkElementFactory(typeof(Border));
            card.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            card.SetValue(Border.PaddingProperty, new Thickness(16));
            card.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            card.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            card.AppendChild(dialogContent);

            var overlay = new FrameworkElementFactory(typeof(Grid));
            overlay.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            overlay.SetBinding(VisibilityProperty,
                new Binding(nameof(IsOpen)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            overlay.AppendChild(card);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            root.AppendChild(overlay);

            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = root };

            CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                (sender, e) => CloseDialog(e.Parameter),
                (sender, e) => e.CanExecute = IsOpen));

            Loaded += (sender, e) => LoadedHosts.Add(this);
            Unloaded += (sender, e) => LoadedHosts.Remove(this);
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            return Show(content, dialogIdentifier, null);
        }

        /// <summary>
        /// Opens content in the host with this identifier; the task completes with the close result.
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier, DialogClosingEventHandler closingEventHandler)
        {
            var host = FindHost(dialogIdentifier);

            if (host.IsOpen)
            {
                throw new InvalidOperationException($"DialogHost '{dialogIdentifier}' is already open.");
            }

            host._session = new TaskCompletionSource<object>();
            host._closingEventHandler = closingEventHandler;
            host.DialogContent = content;
            host.IsOpen = true;

            return host._session.Task;
        }

        public static void Close(object dialogIdentifier)
        {
            var host = FindHost(dialogIdentifier);

            if (!host.IsOpen)
            {
                throw new InvalidOperationException($"DialogHost '{dialogIdentifier}' is not open.");
            }

            host.CloseDialog(null);
        }

        private static DialogHost FindHost(object dialogIdentifier)
        {
            // Matches Identifier, or Name while Identifier is null, and accepts several matches;
            // the library compares Identifier alone and throws InvalidOperationException when more
            // than one loaded host matches.
            var hosts = LoadedHosts.Where(x => Equals(x.Identifier ?? x.Name, dialogIdentifier)).ToList();

            if (hosts.Count == 0)
            {
                throw new InvalidOperationException($"No loaded DialogHost has the identifier '{dialogIdentifier}'.");
            }

            // Hosts in hidden views stay loaded, so a visible one is preferred.
            return hosts.FirstOrDefault(x => x.IsVisible) ?? hosts.Last();
        }

        private void CloseDialog(object parameter)
        {
            var session = _session;
            var closingEventHandler = _closingEventHandler;

            _session = null;
            _closingEventHandler = null;

            // The handler gets empty arguments and cannot stop the close, whereas the library's
            // DialogClosingEventArgs carry the close parameter and a Cancel call that keeps the
            // dialog open.
            closingEventHandler?.Invoke(this, new DialogClosingEventArgs());

            IsOpen = false;
            DialogContent = null;

            session.SetResult(parameter);
        }
    }
}
