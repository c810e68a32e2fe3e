/*
 * Code-behind for the warehouse map. It builds a WarehouseMapViewModel around the named
 * WarehouseMapBuilder element and a shared buffer view model, and clears the builder's selected
 * group when Exit is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;
using ERP.Database;
using ERP.Database.Views;
using MongoDB.Bson;



namespace Jalvovik.WMS.UserControls.Sections.WarehouseMap
{
    /// <summary>
    /// Interaction logic for WarehouseMap.xaml
    /// </summary>
    public partial class WarehouseMap : UserControl
    {

        public WarehouseMap(BufferViewModel bufferViewModel)
        {
           
            // Must run first, since WarehouseMapBuilder is a XAML-named field that stays null
            // until the markup is loaded.
            InitializeComponent();
            DataContext = new WarehouseMapViewModel(WarehouseMapBuilder, bufferViewModel);
        }
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            WarehouseMapBuilder.SelectedGroup = null;
        }
    }
}
