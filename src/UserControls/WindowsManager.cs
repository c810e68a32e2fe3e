/*
 * Static helpers that set a window's title from a resource key and then show the window. The
 * overloads differ in owner handling and in close hooks. Overloads that take an owner and call
 * Show disable the owner until the child closes. The dialog overloads call ShowDialog, which
 * returns only after the window closes. On Closed they call SetCurrentWindow and then onClosed.
 * Any willCloseEvent is attached to Closing, where it can cancel the close.
 * ResourceManager.GetString returns null for an unknown key, which leaves the title empty.
 */
using Jalvovik.WMS.Properties;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace Jalvovik.WMS.UserControls
{
    public static class WindowsManager
    {
        /// <summary>
        /// Shows the window modelessly and attaches no close hooks.
        /// </summary>
        public static void OpenWindowNoDispose(DynaWindow childWindow, string nameResourceKey)
        {
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Show();
        }

        public static void OpenWindow(DynaWindow childWindow, string nameResourceKey)
        {
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e) { });
            childWindow.Show();
        }

        public static void OpenWindow(DynaWindow childWindow, string nameResourceKey, CancelEventHandler willCloseEvent)
        {
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e) { });
            childWindow.Closing += willCloseEvent;
            childWindow.Show();
        }

        /// <summary>
        /// Takes any Window, not just a DynaWindow.
        /// </summary>
        public static void OpenWindow(Window childWindow, string nameResourceKey, Action onClosed, CancelEventHandler willCloseEvent)
        {
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                // onClosed is invoked without a null check, so callers must pass a delegate.
                onClosed();
            });
            childWindow.Closing += willCloseEvent;
            childWindow.Show();
        }

        public static void OpenWindow(Window childWindow, string nameResourceKey, Action onClosed)
        {
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                onClosed();
            });
            childWindow.Show();
        }

        public static void OpenWindow(DynaWindow childWindow, Window owner, string nameResourceKey)
        {
            // The owner is disabled while the child is shown modelessly, so the caller's code
            // keeps running but the user cannot use the owner.
            childWindow.Owner = owner;
            childWindow.Owner.IsEnabled = false;
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                // Re-enables whatever window is Owner at close time, so reassigning Owner in the
                // meantime re-enables a different window.
                childWindow.Owner.IsEnabled = true;
            });
            childWindow.Show();
        }

        public static void OpenWindow(Window childWindow, Window owner, string nameResourceKey, Action onClosed)
        {
            childWindow.Owner = owner;
            childWindow.Owner.IsEnabled = false;
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                // onClosed runs before the owner is re-enabled, so an exception thrown here leaves
                // the owner disabled.
                onClosed();
                childWindow.Owner.IsEnabled = true;
            });
            childWindow.Show();
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the Closed handler runs before this method
        /// returns.
        /// </summary>
        public static void OpenWindowDialog(Window childWindow, Window owner, string nameResourceKey)
        {
            childWindow.Owner = owner;
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                SetCurrentWindow();
            });
            childWindow.ShowDialog();
        }

        public static void OpenWindowDialog(Window childWindow, Window owner, string nameResourceKey, Action onClosed)
        {
            childWindow.Owner = owner;
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                // SetCurrentWindow runs before the caller's onClosed callback.
                SetCurrentWindow();
                onClosed();
            });
            childWindow.ShowDialog();
        }

        public static void OpenWindowDialog(Window childWindow, Window owner, string nameResourceKey, Action onClosed, CancelEventHandler willCloseEvent)
        {
            childWindow.Owner = owner;
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                SetCurrentWindow();
                onClosed();
            });
            childWindow.Closing += willCloseEvent;
            childWindow.ShowDialog();
        }

        /// <summary>
        /// No owner is set, unlike the other dialog overloads.
        /// </summary>
        public static void OpenWindowDialog(Window childWindow, string nameResourceKey, Action onClosed, CancelEventHandler willCloseEvent)
        {
            childWindow.Title = Resources.ResourceManager.GetString(nameResourceKey);
            childWindow.Closed += new EventHandler(delegate (object sender, EventArgs e)
            {
                SetCurrentWindow();
                onClosed();
            });
            childWindow.Closing += willCloseEvent;
            childWindow.ShowDialog();
        }

        public static void SetCurrentWindow()
        {
        }
    }
}
