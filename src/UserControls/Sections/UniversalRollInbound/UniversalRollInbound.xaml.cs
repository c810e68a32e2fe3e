/*
 * Creates a UniversalRollInboundViewModel from the caller's buffer view model factory and sets it
 * as the data context before loading the XAML layout; the view holds no logic of its own.
 */
using System;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModels.Inventory;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;

namespace Jalvovik.WMS.UserControls.Sections.UniversalRollInbound
{
    /// <summary>
    /// Interaction logic for UniversalRollInbound.xaml
    /// </summary>
    public partial class UniversalRollInbound : UserControl
    {
        public UniversalRollInbound(Func<BufferViewModel> getBufferViewModel)
        {
            DataContext = new UniversalRollInboundViewModel(getBufferViewModel);

            InitializeComponent();
        }
    }
}
