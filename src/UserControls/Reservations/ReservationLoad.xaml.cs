/*
 * Code-behind for the reservation load control, with two constructors that both pass the close
 * callback on. One binds the view model to an existing reservation id, and the other creates it
 * without an id.
 */
using System.Windows.Controls;
using Jalvovik.WMS.ViewModels.Reservations;

namespace Jalvovik.WMS.UserControls.Reservations
{
    public partial class ReservationLoad : UserControl
    {

        public ReservationLoad( int ReservationId, System.Action closeLoadReservation)
        {

            DataContext = new ReservationLoadViewModel( ReservationId, closeLoadReservation);

            InitializeComponent();
        }

        public ReservationLoad(System.Action closeLoadReservation)
        {

            DataContext = new ReservationLoadViewModel(closeLoadReservation);

            InitializeComponent();
        }
    }

}
