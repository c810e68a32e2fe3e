using System.Windows;

namespace Jalvovik.WMS
{
    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        /// <summary>
        /// Window with a logo, a status text and a progress bar.
        /// </summary>
        public Splash()
        {
            InitializeComponent();
        }
    }
}
