/*
 * Gives the control a new PalletMovementReturnViewModel as its data context, built from the
 * factory the caller supplies for reaching the buffer view model; the layout comes from XAML.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.PalletMovementReturn;

namespace Jalvovik.WMS.UserControls.Sections.PalletMovementReturn
{
    /// <summary>
    /// Interaction logic for PalletMovementReturn.xaml
    /// </summary>
    public partial class PalletMovementReturn : UserControl
    {
        public PalletMovementReturn(Func<BufferViewModel> getBufferViewModel)
        {
            DataContext = new PalletMovementReturnViewModel(getBufferViewModel);
            InitializeComponent();
        }
    }
}
