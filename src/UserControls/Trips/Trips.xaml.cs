using Jalvovik.WMS.ViewModels.Trips;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Trips
{
    public partial class Trips : UserControl
    {
        public Trips()
        {
            // The view model is set before InitializeComponent so bindings resolve as the XAML
            // loads.
            DataContext = new TripsViewModel();
            InitializeComponent();
        }
    }
}
