/*
 * Drives a login form. A lazily built command receives the view's PasswordBox as its parameter and
 * is enabled only when both a username and a password are entered. On a successful login it passes
 * the returned user to the callback given to the constructor. Each validation tick from the base
 * class re-queries whether the command can run.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using ERP.Database.Authentication;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.ViewModel.Sections.Login
{
    public class LoginViewModel : BaseViewModel
    {
        #region Fields

        private DelegateCommand _loginCommand;
        private UserModel _model;
        private bool _isPersistent;

        #endregion

        #region Commands

        public DelegateCommand LoginCommand
        {
            get
            {
                if (_loginCommand == null)
                {
                    // Both delegates cast the parameter to PasswordBox, so the view must bind the
                    // PasswordBox as CommandParameter; any other object throws
                    // InvalidCastException.
                    _loginCommand = new DelegateCommand(param => Login(param), param => CanLogin(param));
                }
                return _loginCommand;
            }
        }



        #endregion

        #region Properties

        public UserModel Model
        {
            get
            {
                if (_model == null)
                {
                    // Created on first read so CanLogin can dereference Model.Entity without a
                    // null check, unless the setter later assigns null.
                    _model = new UserModel(new User());
                }
                return _model;
            }
            set
            {
                _model = value;
                NotifyPropertyChanged(nameof(Model));
            }
        }

        public bool IsPersistent
        {
            get
            {
                return _isPersistent;
            }
            set
            {
                _isPersistent = value;
                NotifyPropertyChanged(nameof(IsPersistent));
            }
        }

        private Action<UserModel> OnLogin { get; set; }

        #endregion

        #region Constructor

        public LoginViewModel(Action<UserModel> onLogin) : base(2)
        {
            OnLogin = onLogin;
        }

        #endregion

        #region Override

        public override Task OnValidationTickElapsed()
        {
            // Forces the UI to call CanLogin again, so the button's enabled state follows the
            // current username and password.
            LoginCommand.RaiseCanExecuteChanged();
            return base.OnValidationTickElapsed();
        }

        #endregion

        #region Private

        private bool CanLogin(object param)
        {
            var passwordBox = (PasswordBox)param;
            // Only the length of SecurePassword is checked, so no plain-text password string is
            // built just to enable the button.
            return Model.Entity.Username != null && Model.Entity.Username.Length > 0 && passwordBox.SecurePassword.Length > 0;
        }

        private void Login(object param)
        {
            var passwordBox = (PasswordBox)param;
            // IsPersistent is forwarded unchanged to TryLogin.
            if (LoginUtils.TryLogin(Model, passwordBox.Password, passwordBox.SecurePassword, out UserModel user, IsPersistent))
            {
                OnLogin(user);
            }
            else
            {
                // The dialog task is not awaited, so Login returns before the user dismisses the
                // message.
                DialogManager.ShowMessageAsync(Application.Current.MainWindow as MetroWindow, "Errore", "Credenziali non valide", MessageDialogStyle.Affirmative);
            }
        }

        #endregion
    }
}
