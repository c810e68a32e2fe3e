/*
 * Login view that gives its LoginViewModel the caller's onLogin callback, which takes a UserModel.
 */
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModel.Sections.Login;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls
{
    /// <summary>
    /// Lógica de interacción para Login.xaml
    /// </summary>
    public partial class Login : UserControl
    {
        public Login(Action<UserModel> onLogin)
        {
            // The DataContext is set before InitializeComponent, so XAML bindings resolve against
            // the view model as soon as they are created.
            DataContext = new LoginViewModel(onLogin);

            InitializeComponent();
        }
    }
}
