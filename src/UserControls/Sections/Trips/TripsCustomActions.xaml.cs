using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Trips
{
    /// <summary>
    /// Interaction logic for TripsCustomActions.xaml
    /// </summary>
    public partial class TripsCustomActions : UserControl
    {
        /// <summary>
        /// Has no DataContext of its own; it takes the TripsViewModel from the control that hosts
        /// it.
        /// </summary>
        public TripsCustomActions()
        {
            InitializeComponent();
        }
    }
}
