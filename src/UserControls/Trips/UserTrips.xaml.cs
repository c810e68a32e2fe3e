using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Trips
{
    public partial class UserTrips : UserControl
    {
        /// <summary>
        /// No DataContext is set here, so it is inherited from the parent.
        /// </summary>
        public UserTrips()
        {
            InitializeComponent();
        }
    }
}
