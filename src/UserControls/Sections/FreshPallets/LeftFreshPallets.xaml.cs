/*
 * Builds its own FreshPalletsViewModel from the caller's buffer view model factory, the same setup
 * as the FreshPallets control, so both views bind to one view model type.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.FreshPallets;

namespace Jalvovik.WMS.UserControls.Sections.FreshPallets
{
    /// <summary>
    /// Interaction logic for LeftFreshPallets.xaml
    /// </summary>
    public partial class LeftFreshPallets : UserControl
    {
        public LeftFreshPallets(Func<BufferViewModel> getBufferViewModel)
        {
            DataContext = new FreshPalletsViewModel(getBufferViewModel);
            InitializeComponent();
        }
    }
}
