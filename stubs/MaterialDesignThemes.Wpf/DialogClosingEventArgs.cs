// Stand-in for MaterialDesignThemes.Wpf: data of a DialogHost dialog that is closing.
using System;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogClosingEventArgs : EventArgs
    {
    }
}
