// Stand-in for MaterialDesignThemes.Wpf: Snackbar shows the messages of its MessageQueue one at a time, each for the queue's message duration.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty =
            DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
                new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnMessageQueueChanged((SnackbarMessageQueue)e.OldValue, (SnackbarMessageQueue)e.NewValue)));

        private readonly DispatcherTimer _timer = new DispatcherTimer();

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        public Snackbar()
        {
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)));
            border.SetValue(Border.PaddingProperty, new Thickness(16, 10, 16, 10));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            border.AppendChild(presenter);
            Template = new ControlTemplate(typeof(Snackbar)) { VisualTree = border };

            Foreground = Brushes.White;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Bottom;
            Visibility = Visibility.Collapsed;

            _timer.Tick += (sender, e) => ShowNext();
            MessageQueue = new SnackbarMessageQueue();
        }

        private void OnMessageQueueChanged(SnackbarMessageQueue oldQueue, SnackbarMessageQueue newQueue)
        {
            if (oldQueue != null)
            {
                oldQueue.MessageEnqueued -= MessageQueue_MessageEnqueued;
            }

            if (newQueue != null)
            {
                newQueue.MessageEnqueued += MessageQueue_MessageEnqueued;
            }
        }

        private void MessageQueue_MessageEnqueued(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_timer.IsEnabled)
                {
                    ShowNext();
                }
            }));
        }

        private void ShowNext()
        {
            _timer.Stop();

            if (MessageQueue != null && MessageQueue.TryDequeue(out var content))
            {
                Content = content;
                Visibility = Visibility.Visible;
                // The timer always runs for the full duration, whereas the library pauses a
                // message's time while the mouse is over the snackbar.
                _timer.Interval = MessageQueue.MessageDuration;
                _timer.Start();
            }
            else
            {
                Content = null;
                Visibility = Visibility.Collapsed;
            }
        }
    }
}
