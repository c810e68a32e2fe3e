using ERP.Domain.Interfaces;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Jalvovik.WMS.ViewModel.Sections.Home
{
    /// <summary>
    /// Provides the core structure and properties required to represent a warehouse management functionality.
    /// </summary>
    /// <remarks>The Functionality class defines identification, display, and categorization information for a
    /// specific functional module within a warehouse management system. It is typically used for managing and
    /// describing available functions, each distinguished by a unique type, content type, and descriptive title. This
    /// class is suitable for applications that need to enumerate, organize, or identify warehouse operations in a
    /// structured way.</remarks>
    public class Functionality : INotifyPropertyChangedExtension
    {
        /// <summary>
        /// Expression-bodied, so every read builds a new dictionary and calls FindResource nine
        /// times. A missing resource key makes FindResource throw, and a resource that is not a
        /// Brush is stored as null. Application.Current must exist when this is read.
        /// </summary>
        public static Dictionary<FunctionalityType, Brush> Colors => new()
        {
            { FunctionalityType.LocationChange, Application.Current.FindResource("LocationChange") as Brush },
            { FunctionalityType.Transfer, Application.Current.FindResource("Transfer") as Brush },
            { FunctionalityType.Return, Application.Current.FindResource("Return") as Brush },
            { FunctionalityType.Trip, Application.Current.FindResource("Trip") as Brush },
            { FunctionalityType.Inventory, Application.Current.FindResource("Inventory") as Brush },
            { FunctionalityType.PalletMovementReturn, Application.Current.FindResource("PalletMovementReturn") as Brush },
            { FunctionalityType.UniversalRollInbound, Application.Current.FindResource("UniversalRollInbound") as Brush },
            { FunctionalityType.Reservation, Application.Current.FindResource("Reservation") as Brush },
            { FunctionalityType.FreshPalletsLocationChange, Application.Current.FindResource("FreshPalletsLocationChange") as Brush },
        };
        /// <summary>
        /// Throws KeyNotFoundException for any FunctionalityType not listed in Colors. Because
        /// Colors is rebuilt on each read, every read of this property repeats all the resource
        /// lookups.
        /// </summary>
        public Brush ColorBrush => Colors[FunctionalityType];

        /// <summary>
        /// Gets or sets the content type associated with this instance.
        /// </summary>
        public ContentType? ContentType { get; set; }
        /// <summary>
        /// Gets or sets the type of functionality associated with the object.
        /// </summary>
        public FunctionalityType FunctionalityType { get; set; }
        /// <summary>
        /// Gets or sets a dictionary that maps custom identifier strings to their corresponding integer values.
        /// </summary>
        private Dictionary<string, int> _customIds;
        public Dictionary<string, int> CustomIds
        {
            get
            {
                // The getter never returns null: after construction, or after null is assigned, it
                // creates an empty dictionary. This creation raises no change notification, and
                // neither does adding to or removing from the dictionary.
                if (_customIds == null) { _customIds = new Dictionary<string, int>(); }
                return _customIds;
            }
            set
            {
                _customIds = value;
                // Raises the notification on every assignment, even when the same dictionary is
                // assigned again.
                NotifyPropertyChanged(nameof(CustomIds));
            }
        }
        /// <summary>
        /// Gets or sets the title associated with this instance.
        /// </summary>
        public string Title { get; set; }
        private bool _isSelected;
        /// <summary>
        /// Gets or sets a value indicating whether the item is currently selected.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // Notifies on every set, even when the value is unchanged.
                NotifyPropertyChanged(nameof(IsSelected));
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When called without an argument, CallerMemberName supplies the name of the calling
        /// property.
        /// </summary>
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // The null-conditional call does nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
