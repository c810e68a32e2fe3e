/*
 * Only loads the XAML layout; no data context is set here, so bindings rely on one from XAML or
 * the parent.
 */
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;

namespace Jalvovik.WMS.UserControls.Sections.Reservations
{
    /// <summary>
    /// Interaction logic for ReservationRowDetail.xaml
    /// </summary>
    public partial class ReservationRowDetail : UserControl
    {
        public ReservationRowDetail()
        {
            InitializeComponent();
        }
    }
}
