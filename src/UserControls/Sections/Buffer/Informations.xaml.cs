using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Buffer
{
    /// <summary>
    /// Interaction logic for Informations.xaml
    /// </summary>
    public partial class Informations : UserControl
    {
        /// <summary>
        /// Has no DataContext of its own; HomeViewModel sets the buffer view model on it.
        /// </summary>
        public Informations()
        {
            InitializeComponent();
        }
    }
}
