/*
 * Loads the XAML layout and nothing else; the data context comes from XAML or the parent element.
 */
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;

namespace Jalvovik.WMS.UserControls.Sections.Trips
{
    /// <summary>
    /// Interaction logic for TripRowDetail.xaml
    /// </summary>
    public partial class TripRowDetail : UserControl
    {
        public TripRowDetail()
        {
            InitializeComponent();
        }
    }
}
