// Stand-in for MaterialDesignThemes.Wpf: Transitioner stacks its children and shows only the one at SelectedIndex.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf.Transitions
{
    public class Transitioner : ItemsControl
    {
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(Transitioner),
                new PropertyMetadata(0, (d, e) => ((Transitioner)d).ShowSelected()));

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public Transitioner()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
        }

        // Every child gets its own container, so hiding the container leaves the child's Visibility alone.
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return false;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((UIElement)element).Visibility = Items.IndexOf(item) == SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            ShowSelected();
        }

        /// <summary>
        /// Switching only collapses and shows containers, with no animation; the library's
        /// Transitioner is a Selector that wraps each item in a TransitionerSlide and animates the
        /// change.
        /// </summary>
        private void ShowSelected()
        {
            for (var i = 0; i < Items.Count; i++)
            {
                if (ItemContainerGenerator.ContainerFromIndex(i) is UIElement container)
                {
                    container.Visibility = i == SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
}
