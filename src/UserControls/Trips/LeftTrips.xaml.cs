using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Trips
{
    /// <summary>
    /// Interaction logic for LeftTrips.xaml
    /// </summary>
    public partial class LeftTrips : UserControl
    {
        /// <summary>
        /// HomeViewModel sets a TripsViewModel of its own as DataContext; picking a trip here starts
        /// loading it in the main Trips panel.
        /// </summary>
        public LeftTrips()
        {
            InitializeComponent();
        }
    }
}
