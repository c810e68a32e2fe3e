/*
 * Hands the caller's buffer view model factory to a new MaterialsPreparationViewModel and makes it
 * the data context, so the XAML-declared view binds to it.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.FreshPallets;
using Jalvovik.WMS.ViewModel.Sections.MaterialsPreparation;
using Jalvovik.WMS.ViewModels.Inventory;
using MaterialDesignThemes.Wpf;

namespace Jalvovik.WMS.UserControls.Sections.MaterialsPreparation
{
    /// <summary>
    /// Interaction logic for MaterialsPreparation.xaml
    /// </summary>
    public partial class MaterialsPreparation : UserControl
    {
        public MaterialsPreparation(Func<BufferViewModel> getBufferViewModel)
        {
            // The factory is passed on, not invoked here.
            DataContext = new MaterialsPreparationViewModel(getBufferViewModel);
            InitializeComponent();
        }
    }
}
