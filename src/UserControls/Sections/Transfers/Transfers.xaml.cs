/*
 * Binds the control to a new TransfersViewModel that receives the caller's factory for the buffer
 * view model, then loads the XAML layout against that context.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.Transfers;

namespace Jalvovik.WMS.UserControls.Sections.Transfers
{
    /// <summary>
    /// Interaction logic for Transfers.xaml
    /// </summary>
    public partial class Transfers : UserControl
    {
        public Transfers(Func<BufferViewModel> getBufferViewModel)
        {
            DataContext = new TransfersViewModel(getBufferViewModel);

            InitializeComponent();
        }
    }
}
