/*
 * Code-behind for the Buffer section user control, which only loads the control's XAML.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Buffer
{
    /// <summary>
    /// Interaction logic for Buffer.xaml
    /// </summary>
    public partial class Buffer : UserControl
    {
        public Buffer()
        {
            InitializeComponent();
        }
    }
}
