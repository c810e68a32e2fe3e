// Stand-in for ERP.Database (Views): base class of the view rows, raising property change notifications.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Database.Views
{
    public abstract class BaseViewItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
