/*
 * Code-behind for the paper-roll location detail control; it only loads its XAML and leaves its
 * data context to WPF inheritance from the parent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.WarehouseMap
{
    /// <summary>
    /// Interaction logic for PaperRollLocationDetail.xaml
    /// </summary>
    public partial class PaperRollLocationDetail : UserControl
    {

        public PaperRollLocationDetail()
        {
            InitializeComponent();
        }

    }
}
