// Stand-in for Notification.Wpf: NotificationArea lists notification cards in a corner of its parent; it registers itself by Name while loaded so NotificationManager can find it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Notification.Wpf.Controls
{
    public class NotificationArea : ItemsControl
    {
        private static readonly List<NotificationArea> LoadedAreas = new List<NotificationArea>();

        public NotificationArea()
        {
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Bottom;
            Margin = new Thickness(8);

            Loaded += (sender, e) => LoadedAreas.Add(this);
            Unloaded += (sender, e) => LoadedAreas.Remove(this);
        }

        /// <summary>
        /// The loaded area with that Name, or the first loaded area when name is null.
        /// </summary>
        internal static NotificationArea Find(string name)
        {
            return LoadedAreas.FirstOrDefault(x => name == null || x.Name == name);
        }

        internal void Add(FrameworkElement card, TimeSpan expirationTime)
        {
            Items.Add(card);
            card.MouseLeftButtonUp += (sender, e) => Items.Remove(card);
            StartExpiration(expirationTime, () => Items.Remove(card));
        }

        internal static void StartExpiration(TimeSpan expirationTime, Action expire)
        {
            var timer = new DispatcherTimer { Interval = expirationTime };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                expire();
            };
            timer.Start();
        }
    }
}
