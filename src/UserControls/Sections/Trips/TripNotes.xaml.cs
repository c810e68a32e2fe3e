using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Trips
{
    /// <summary>
    /// Shows the notes of the trip given as DataContext.
    /// </summary>
    public partial class TripNotes : UserControl
    {
        public TripNotes()
        {
            InitializeComponent();
        }
    }
}
