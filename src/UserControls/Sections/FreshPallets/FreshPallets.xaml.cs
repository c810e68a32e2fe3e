/*
 * Hosts a view bound to a new FreshPalletsViewModel, which receives the caller's factory for
 * obtaining the buffer view model.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.FreshPallets;

namespace Jalvovik.WMS.UserControls.Sections.FreshPallets
{
    /// <summary>
    /// Interaction logic for FreshPallets.xaml
    /// </summary>
    public partial class FreshPallets : UserControl
    {
        public FreshPallets(Func<BufferViewModel> getBufferViewModel)
        {
            // Each instance of this control creates its own view model.
            DataContext = new FreshPalletsViewModel(getBufferViewModel);
            InitializeComponent();
        }
    }
}
