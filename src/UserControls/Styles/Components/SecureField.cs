/*
 * Attached Name property that shows, hides or disables a control according to permission entries
 * looked up by that name. Setting Name runs the change callback. The callback looks the name up in
 * CurrentUserPermissions first, and in CurrentRolePermissions only when the user list has no
 * match. In each entry, Item2 false collapses the element, and Item3 true disables it. An empty
 * name makes the element visible and enabled. A TabItem is not disabled directly. Its content is
 * disabled on the first Loaded event, and then the handler removes itself.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static Jalvovik.WMS.ViewModel.WMSSessionInfos;

namespace Jalvovik.WMS.UserControls.Styles.Components
{
    public class SecureField : DependencyObject
    {
        public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
            "Name",
            typeof(string),
            typeof(DependencyObject),
            new PropertyMetadata(DependencyPropertyChanged));

        /// <summary>
        /// WPF calls this only when the effective value changes, so setting the same name again
        /// does not reapply the permissions.
        /// </summary>
        private static void DependencyPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == NameProperty)
            {
                _setSecureFieldConfiguration(GetName(dependencyObject), dependencyObject);
            }
        }

        /// <summary>
        /// Example entries: ("Save", true, true) leaves the element visible but disabled, and
        /// ("Save", false, anything) collapses it. An entry with visible true and Item3 false
        /// changes nothing, so the element keeps its current state.
        /// </summary>
        private static void _setSecureFieldConfiguration(string name, DependencyObject dependencyObject)
        {
            // If there is no name, the UI element is visible and accesible
            if (string.IsNullOrEmpty(name))
            {
                if (dependencyObject is UIElement)
                    (dependencyObject as UIElement).Visibility = Visibility.Visible;

                if (dependencyObject is UIElement)
                    (dependencyObject as UIElement).IsEnabled = true;

                // Returning here skips both permission lookups.
                return;
            }

            // Check user and role permissions for the element
            var permissions = CurrentUserPermissions.FirstOrDefault(x => x.Item1 == name);

            // If the permission for the user is defined
            // Use the correct value
            if (permissions.Item1 != null || permissions.Item2 || permissions.Item3)
            {
                // Element is not visible
                if (!permissions.Item2)
                {
                    // A hidden element returns before Item3 is checked, so its IsEnabled is left
                    // as it was.
                    if (dependencyObject is UIElement)
                        (dependencyObject as UIElement).Visibility = Visibility.Collapsed;

                    return;
                }

                //Element is not accesible
                else if (permissions.Item3)
                {
                    // For a TabItem, the tab itself stays enabled and only its Content is
                    // disabled, after the tab has loaded.
                    if (dependencyObject is TabItem)
                    {
                        (dependencyObject as FrameworkElement).Loaded += _onElementLoaded;
                    }

                    else if (dependencyObject is UIElement)
                        (dependencyObject as UIElement).IsEnabled = false;

                }
            }

            // If not, check role permissions for the element
            else
            {
                // Reached only when the user list has no match. A matching user entry takes
                // precedence over the role entry in both directions.
                permissions = CurrentRolePermissions.FirstOrDefault(x => x.Item1 == name);

                // If there are not permissions Use the default values
                // Element is visible and accesible by default
                if (permissions.Item1 != null || permissions.Item2 || permissions.Item3)
                {
                    // Element is not visible
                    if (!permissions.Item2)
                    {
                        if (dependencyObject is UIElement)
                            (dependencyObject as UIElement).Visibility = Visibility.Collapsed;

                        return;
                    }

                    //Element is not accesible
                    else if (permissions.Item3)
                    {
                        if (dependencyObject is TabItem)
                        {
                            (dependencyObject as FrameworkElement).Loaded += _onElementLoaded;
                        }

                        else if (dependencyObject is UIElement)
                            (dependencyObject as UIElement).IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes after the first run, so later Loaded events on the same tab do not disable
        /// the content again.
        /// </summary>
        private static void _onElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TabItem)
            {
                var content = (sender as TabItem).Content;

                // Content that is not a UIElement, such as plain text, is left untouched.
                if (content != null && content is UIElement)
                {
                    (content as UIElement).IsEnabled = false;
                }
            }

            (sender as FrameworkElement).Loaded -= _onElementLoaded;
        }

        [AttachedPropertyBrowsableForType(typeof(TextBox))]
        [AttachedPropertyBrowsableForChildren(IncludeDescendants = false)]
        public static string GetName(DependencyObject @object)
        {
            // Returns null when Name was never set, because the registered metadata gives no
            // default value.
            object value = @object.GetValue(NameProperty);

            if (value != null)
            {
                return value.ToString();
            }

            else
            {
                return null;
            }
        }

        public static void SetName(DependencyObject @object, string value)
        {
            @object.SetValue(NameProperty, value);
        }
    }
}
