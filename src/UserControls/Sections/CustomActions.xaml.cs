using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections
{
    /// <summary>
    /// Interaction logic for CustomActions.xaml
    /// </summary>
    public partial class CustomActions : UserControl
    {
        /// <summary>
        /// The default, empty actions bar of a content view model that offers no actions of its
        /// own.
        /// </summary>
        public CustomActions()
        {
            InitializeComponent();
        }
    }
}
