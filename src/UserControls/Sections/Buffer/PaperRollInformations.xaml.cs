/*
 * Code-behind for a user control whose constructor does nothing but build the layout declared in
 * XAML.
 */
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Buffer
{
    /// <summary>
    /// Interaction logic for PaperRollInformations.xaml
    /// </summary>
    public partial class PaperRollInformations : UserControl
    {
        public PaperRollInformations()
        {
            this.InitializeComponent();
        }
    }
}
