/*
 * Code-behind for a user control with no logic of its own; the constructor only loads the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Buffer
{
    /// <summary>
    /// Interaction logic for LastTripReadAndInformations.xaml
    /// </summary>
    public partial class LastTripReadAndInformations : UserControl
    {
        public LastTripReadAndInformations()
        {
            InitializeComponent();
        }
    }
}
