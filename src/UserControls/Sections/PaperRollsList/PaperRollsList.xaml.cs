/*
 * Binds the control to a new PaperRollsListViewModel created from the caller's buffer view model
 * factory; the control holds no logic beyond this wiring.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.PaperRollsList;

namespace Jalvovik.WMS.UserControls.Sections.PaperRollsList
{
    /// <summary>
    /// Interaction logic for PaperRollsList.xaml
    /// </summary>
    public partial class PaperRollsList : UserControl
    {
        public PaperRollsList(Func<BufferViewModel> getBufferViewModel)
        {
            DataContext = new PaperRollsListViewModel(getBufferViewModel);
            InitializeComponent();
        }
    }
}
