/*
 * Code-behind for the ManualReading user control in the Buffer section, whose constructor only
 * loads its XAML.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Buffer
{
    /// <summary>
    /// Interaction logic for ManualReading.xaml
    /// </summary>
    public partial class ManualReading : UserControl
    {
        public ManualReading()
        {
            InitializeComponent();
        }
    }
}
