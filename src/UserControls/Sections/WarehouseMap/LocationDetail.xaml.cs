/*
 * Code-behind for the location detail control that loads its XAML and sets no data context itself.
 */
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;
using ERP.Database.Views;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.WarehouseMap
{
    public partial class LocationDetail : UserControl
    {
        public LocationDetail( )
        {

          
            InitializeComponent();
        }
    }
}
