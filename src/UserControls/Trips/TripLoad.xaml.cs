using Jalvovik.WMS.ViewModels.Trips;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Trips
{
    public partial class TripLoad : UserControl
    {
        /// <summary>
        /// The trip id and close callback are handed to the view model; the view model is set
        /// before the XAML loads so bindings resolve against it.
        /// </summary>
        public TripLoad(int tripId, Action closeLoadTrip)
        {
            DataContext = new TripLoadViewModel(tripId, closeLoadTrip);
            InitializeComponent();
        }

        /// <summary>
        /// Used when no trip id is given.
        /// </summary>
        public TripLoad(Action closeLoadTrip)
        {
            DataContext = new TripLoadViewModel(closeLoadTrip);
            InitializeComponent();
        }
    }
}
