/*
 * Code-behind for the home section plus a Grid behavior for swiping. Home creates its
 * HomeViewModel from logout and notification-update callbacks. When a toggle button is checked,
 * Home moves focus to the manual SSCC field of the manual-reading control. SwipeBehavior records a
 * start point when the mouse is pressed. On moves with the left button held, it measures
 * horizontal distance against 100 pixels and steps the view model's SelectedLeftContentType
 * through the keys of LeftContentTypesComboItems.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvovik.WMS.UserControls.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.Home;


namespace Jalvovik.WMS.UserControls.Sections.Home
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public partial class Home : UserControl
    {
        public Home(Action afterLogout, Action updateNotifications)
        {
            DataContext = new HomeViewModel(afterLogout, updateNotifications);

            InitializeComponent();
        }


        /// <summary>
        /// Moves keyboard focus into the manual SSCC box each time the toggle is checked, so input
        /// goes there without clicking the field first.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            ManualReadingUserControl.ManualSscc.Focus();
        }
    }


    /// <summary>
    /// Dragging across the grid by more than 100 pixels changes the home view model's left-panel
    /// selection. Dragging right selects the previous entry, dragging left the next; after each
    /// step the next 100 pixels count from where it was taken.
    /// </summary>
    public class SwipeBehavior : System.Windows.Interactivity.Behavior<Grid>
    {
        /// <summary>
        /// Although both properties are registered as attached, OnMouseMove reads them back from
        /// the behavior instance itself, so their values have to be set on the behavior.
        /// </summary>
        public static readonly DependencyProperty TargetContentControlProperty = DependencyProperty.RegisterAttached(
                "TargetContentControl",
                typeof(ContentControl),
                typeof(SwipeBehavior),
                new UIPropertyMetadata(default(ContentControl)));

        public static readonly DependencyProperty TargetDataContextProperty =
                DependencyProperty.RegisterAttached(
                "TargetDataContext",
                typeof(HomeViewModel),
                typeof(SwipeBehavior),
                new UIPropertyMetadata(default(HomeViewModel)));

        /// <summary>
        /// Pointer position relative to the grid from which the 100-pixel threshold is measured; it
        /// is set on press and moved to the pointer after each step.
        /// </summary>
        private Point _swipeStart;

        public static ContentControl GetTargetContentControl(DependencyObject dependencyObject)
        {
            return (ContentControl)dependencyObject.GetValue(TargetContentControlProperty);
        }

        public static void SetTargetContentControl(DependencyObject dependencyObject, ContentControl value)
        {
            dependencyObject.SetValue(TargetContentControlProperty, value);
        }

        public static HomeViewModel GetTargetDataContext(DependencyObject dependencyObject)
        {
            return (HomeViewModel)dependencyObject.GetValue(TargetDataContextProperty);
        }

        public static void SetTargetDataContext(DependencyObject dependencyObject, HomeViewModel value)
        {
            dependencyObject.SetValue(TargetDataContextProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.MouseDown += OnMouseDown;
            // The tunnelling preview event is hooked as well because it still fires when a child
            // element has already handled the bubbling MouseDown. Both handlers write the same
            // start point.
            AssociatedObject.PreviewMouseLeftButtonDown += OnMouseDown;
            AssociatedObject.MouseMove += OnMouseMove;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _swipeStart = e.GetPosition(AssociatedObject);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {

            // If no ContentControl is set on the behavior, the move is ignored and left unhandled.
            if (!(GetValue(TargetContentControlProperty) is ContentControl)) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {

                var point = e.GetPosition(AssociatedObject);

                var model = GetTargetDataContext(this);
                // Index of the current selection among the combo item keys. It is -1 when the
                // selection is not among them, which blocks a right swipe and lets a left swipe
                // select the first key.
                var current = model.LeftContentTypesComboItems
                                        .Select(x => x.Key)
                                        .ToList()
                                        .IndexOf(model.SelectedLeftContentType);

                // Example with three keys and current 1: start X is 50 and the pointer is at 160.
                // Since 160 > 150, key 0 is selected and the start moves to 160.
                if (point.X > _swipeStart.X + 100 && current > 0)
                {
                    var next = model.LeftContentTypesComboItems
                                        .Select(x => x.Key)
                                        .ElementAt(current - 1);


                    model.SelectedLeftContentType = next;
                    _swipeStart = point;

                }
                // Uses the index computed before the first branch. If that branch fired, the start
                // now equals the pointer, so this test fails and one move steps at most one entry.
                if (point.X < _swipeStart.X - 100 && current < (model.LeftContentTypesComboItems.Count - 1))
                {
                    var next = model.LeftContentTypesComboItems
                                        .Select(x => x.Key)
                                        .ElementAt(current + 1);
                    model.SelectedLeftContentType = next;
                    _swipeStart = point;
                }

            }




            // Every move that passes the content control check is marked handled, whether or not
            // the button is pressed. As a result, ancestor MouseMove handlers that don't ask for
            // handled events never see it.
            e.Handled = true;
        }
    }
}
