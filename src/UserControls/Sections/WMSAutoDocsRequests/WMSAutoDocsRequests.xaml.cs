/*
 * Code-behind that only loads the XAML and sets no data context of its own.
 */
using System.Windows.Controls;


namespace Jalvovik.WMS.UserControls.Sections.WMSAutoDocsRequests
{
    public partial class WMSAutoDocsRequests : UserControl
    {
        public WMSAutoDocsRequests()
        {
            InitializeComponent();
        }
    }
}
