// Stand-in for Notification.Wpf: NotificationManager shows a title/message card in the NotificationArea of the given name for the expiration time.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Notification.Wpf.Controls;

namespace Notification.Wpf
{
    public class NotificationManager
    {
        private static readonly TimeSpan DefaultExpirationTime = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Callable from any thread. Without a loaded area of that name the first loaded area is used, and
        /// without any area the card shows in a small window at the bottom right of the screen.
        /// </summary>
        public void Show(string title, string message, NotificationType type, string areaName = "")
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var card = CreateCard(title, message, type);
                var area = NotificationArea.Find(areaName) ?? NotificationArea.Find(null);

                if (area != null)
                {
                    // Expiration is fixed at five seconds here; the library's Show also takes an
                    // optional expiration time and click and close callbacks.
                    area.Add(card, DefaultExpirationTime);
                }
                else
                {
                    ShowInWindow(card, DefaultExpirationTime);
                }
            }));
        }

        private static Border CreateCard(string title, string message, NotificationType type)
        {
            var text = new StackPanel();

            if (!string.IsNullOrEmpty(title))
            {
                text.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            }

            if (!string.IsNullOrEmpty(message))
            {
                text.Children.Add(new TextBlock { Text = message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
            }

            return new Border
            {
                Background = type == NotificationType.Error ? new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)) : Brushes.DimGray,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(4),
                Width = 350,
                Child = text
            };
        }

        private static void ShowInWindow(Border card, TimeSpan expirationTime)
        {
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Content = card
            };

            window.Loaded += (sender, e) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight;
            };
            var closed = false;
            window.Closed += (sender, e) => closed = true;
            Action close = () =>
            {
                if (!closed)
                {
                    window.Close();
                }
            };
            card.MouseLeftButtonUp += (sender, e) => close();
            NotificationArea.StartExpiration(expirationTime, close);

            window.Show();
        }
    }
}
