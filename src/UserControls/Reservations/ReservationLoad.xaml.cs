using System.Windows.Controls;
using Jalvovik.WMS.ViewModels.Reservations;

namespace Jalvovik.WMS.UserControls.Reservations
{
    public partial class ReservationLoad : UserControl
    {

        public ReservationLoad( int ReservationId, System.Action closeLoadReservationA)
        {

            // Both constructors pass the close callback to the view model; this one also gives it
            // a reservation id.
            DataContext = new ReservationLoadViewModel( ReservationId, closeLoadReservationA);

            InitializeComponent();
        }

        public ReservationLoad(System.Action closeLoadReservationA)
        {

            DataContext = new ReservationLoadViewModel(closeLoadReservationA);

            InitializeComponent();
        }
    }

}
