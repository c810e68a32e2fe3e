/*
 * Code-behind for the reservations control, which sets a new ReservationsViewModel as its data
 * context before InitializeComponent loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvovik.WMS.UserControls.Reservations;
using Jalvovik.WMS.ViewModels.Reservations;


namespace Jalvovik.WMS.UserControls.Reservations
{
    /// <summary>
    /// Interaction logic for Reservations.xaml
    /// </summary>
    public partial class Reservations : UserControl
    {
        public Reservations()
        {
            DataContext = new ReservationsViewModel();

            InitializeComponent();


        }


    }
}
