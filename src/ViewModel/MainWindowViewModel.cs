/*
 * View model for the main window that swaps the shown content between a login screen and a home
 * screen and forwards search, buffered input and notification actions to the home screen's view
 * model. Setting CurrentContent disposes the previous screen's view model, then refreshes command
 * availability and the notification count. Every five seconds the validation tick reloads the
 * auto-doc requests through the home view model and refreshes the badge, when that feature is
 * available. Most members read the home view model from CurrentContent.DataContext and do nothing
 * or return a default while another screen is shown.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.UserControls;
using Jalvovik.WMS.UserControls.Sections.Home;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.ViewModel.Sections.Home;
using Jalvovik.WMS.ViewModel.Sections.Login;
using Jalvovik.WMS.ViewModel.Sections.WMSAutoDocsRequests;
using ERP.Domain;
using ERP.Domain.Helpers;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Jalvovik.WMS.ViewModel
{
    public class MainWindowViewModel : BaseViewModel
    {
        public UserControl _currentContent;
        public UserModel _userModel;
        public string CurrentVersionCode
        {
            get
            {
                // Concatenated with no separator, so any spacing has to come from the resource
                // text.
                return WMS.Properties.Resources.Entities_Default_Properties_Version_Label + ApplicationUpdatesManager.CurrentVersionCode;
            }
        }
        public UserControl CurrentContent
        {
            get => _currentContent;
            set
            {
                // The outgoing screen's view model is disposed before the new content is stored,
                // stopping its timer and releasing its own database context; its DataContext must
                // derive from BaseViewModel, otherwise the call throws.
                if (_currentContent != null)
                {
                    (_currentContent.DataContext as BaseViewModel).Dispose();
                    _currentContent = null;
                }
                _currentContent = value;
                // Command availability depends on which screen is shown, so each command
                // re-queries its can-execute check.
                SearchGloballyCommand.RaiseCanExecuteChanged();
                ClearSearchCommand.RaiseCanExecuteChanged();
                OpenNotificationListCommand.RaiseCanExecuteChanged();
                NotifyPropertyChanged(nameof(CurrentContent));
                // The count is 0 unless the new content is Home, so it is re-read on every swap.
                NotifyPropertyChanged(nameof(WMSAutoDocsRequestsCount));
            }
        }
        public UserModel UserModel
        {
            get => _userModel;
            set
            {
                _userModel = value;
                NotifyPropertyChanged(nameof(UserModel));
            }
        }
        public bool IsSearching
        {
            // False whenever another screen is shown; the setter likewise ignores the value
            // outside Home but still raises the notification.
            get => CurrentContent.DataContext is HomeViewModel && (CurrentContent.DataContext as HomeViewModel).BufferViewModel.IsSearching;
            set
            {
                if (CurrentContent.DataContext is HomeViewModel)
                {
                    (CurrentContent.DataContext as HomeViewModel).BufferViewModel.IsSearching = value;
                }
                NotifyPropertyChanged(nameof(IsSearching));
            }
        }
        public string GlobalSearch
        {
            get => CurrentContent.DataContext is HomeViewModel ? (CurrentContent.DataContext as HomeViewModel).BufferViewModel.GlobalSearch : null;
            set
            {
                if (CurrentContent.DataContext is HomeViewModel)
                {
                    (CurrentContent.DataContext as HomeViewModel).BufferViewModel.GlobalSearch = value;
                }
                NotifyPropertyChanged(nameof(GlobalSearch));
            }
        }
        private int _transitionIndex = 1;
        public int TransitionIndex
        {
            get => _transitionIndex;
            set
            {
                _transitionIndex = value;
                NotifyPropertyChanged(nameof(TransitionIndex));
            }
        }
        private WMSAutoDocsRequestsViewModel _WMSAutoDocsRequestsViewModel;
        public WMSAutoDocsRequestsViewModel WMSAutoDocsRequestsViewModel
        {
            get
            {
                // Cached from the first read while Home is shown; _updateNotifications clears the
                // cache so the next read takes the current Home's view model. It stays null while
                // another screen is shown.
                if (_WMSAutoDocsRequestsViewModel == null)
                {
                    if (CurrentContent is Home home)
                    {
                        _WMSAutoDocsRequestsViewModel = (home.DataContext as HomeViewModel).WMSAutoDocsRequestsViewModel;
                    }
                }
                return _WMSAutoDocsRequestsViewModel;
            }
        }
        public int WMSAutoDocsRequestsCount
        {
            get
            {
                if (CurrentContent is Home)
                {
                    // Still 0 when Home is shown but has no requests view model.
                    return WMSAutoDocsRequestsViewModel?.WMSAutoDocsRequestsCount ?? 0;
                }
                return 0;
            }
        }
        public bool IsWMSAutoDocsActive
        {
            get
            {
                return WMSAutoDocHelper.IsWMSAutoDocAvailable;
            }
        }
        /// <summary>
        /// The five-second interval drives OnValidationTickElapsed. A logged-in user goes straight
        /// to Home; otherwise Login is shown, and its callback stores the user and moves on to
        /// Home.
        /// </summary>
        public MainWindowViewModel() : base(validationTimerInterval: 5)
        {
            if (LoginUtils.IsUserLogged(out UserModel userModel))
            {
                UserModel = userModel;
                _setHome();
            }
            else
            {
                _setLogin();
            }
        }
        public async Task AddToBuffer(string read)
        {
            // Ignores null or empty input, and any input while another screen is shown.
            if (CurrentContent.DataContext is HomeViewModel && !string.IsNullOrEmpty(read))
            {
                (CurrentContent.DataContext as HomeViewModel).BufferViewModel.AddToBuffer(read, false);
            }
        }
        #region Navigation
        private void _setLogin()
        {
            // Replacing the content disposes the Home view model; LogoutCommand is refreshed
            // because it can only run on Home.
            CurrentContent = new Login(userModel =>
            {
                UserModel = userModel;
                _setHome();
            });
            LogoutCommand.RaiseCanExecuteChanged();
        }
        private void _updateNotifications()
        {
            // Clearing the cache forces the next getter read to take the requests view model from
            // the current Home.
            _WMSAutoDocsRequestsViewModel = null;
            NotifyPropertyChanged(nameof(WMSAutoDocsRequestsViewModel));
            NotifyPropertyChanged(nameof(WMSAutoDocsRequestsCount));
            OpenNotificationListCommand.RaiseCanExecuteChanged();
        }
        private void _setHome()
        {
            // Home receives _setLogin and _updateNotifications as callbacks to return to login and
            // to refresh the badge. The requests view model cached from an earlier Home is dropped.
            CurrentContent = new Home(_setLogin, _updateNotifications);
            _updateNotifications();
            LogoutCommand.RaiseCanExecuteChanged();
        }
        public override async Task OnValidationTickElapsed()
        {
            // The tick does nothing unless the feature is available and a Home with a requests
            // view model is shown; after the reload completes, the cache and count are refreshed
            // so the badge shows the new number.
            if (IsWMSAutoDocsActive)
            {
                HomeViewModel vm = CurrentContent.DataContext as HomeViewModel;
                if (vm != null && vm.WMSAutoDocsRequestsViewModel != null)
                {
                    await vm.WMSAutoDocsRequestsViewModel.GetWMSAutoDocsRequests();
                    _updateNotifications();
                }
            }
        }
        #endregion
        #region Commands
        #region OpenNotificationList
        private bool CanOpenNotificationList()
        {
            return IsWMSAutoDocsActive && CurrentContent.DataContext is HomeViewModel;
        }
        private async Task OpenNotificationList()
        {
            // Toggles between 0 and 1: any positive index becomes 0, and 0 or a negative one
            // becomes 1.
            if (TransitionIndex > 0)
            {
                TransitionIndex = 0;
            }
            else
            {
                TransitionIndex = 1;
            }
        }
        #endregion
        #region SearchGlobally
        private DelegateCommand _searchGloballyCommand;
        public DelegateCommand SearchGloballyCommand
        {
            get
            {
                if (_searchGloballyCommand == null)
                {
                    _searchGloballyCommand = new DelegateCommand(param => SearchGlobally(), (param) => CanSearchGlobally());
                }
                return _searchGloballyCommand;
            }
        }
        private bool CanSearchGlobally()
        {
            return CurrentContent.DataContext is HomeViewModel;
        }
        private async Task SearchGlobally()
        {
            // When a search is already active, the left panel is switched to barcode information
            // before the search runs.
            if (IsSearching)
            {
                (CurrentContent.DataContext as HomeViewModel).SelectedLeftContentType = LeftContentType.BarcodeInformations;
            }
            await (CurrentContent.DataContext as HomeViewModel).BufferViewModel.SearchGlobally();
            // Both are re-raised because the buffer's search may change them and this view model
            // only forwards their values.
            NotifyPropertyChanged(nameof(IsSearching));
            NotifyPropertyChanged(nameof(GlobalSearch));
        }
        #endregion
        #region ClearSearch
        private DelegateCommand _clearSearchCommand;
        public DelegateCommand ClearSearchCommand
        {
            get
            {
                if (_clearSearchCommand == null)
                {
                    _clearSearchCommand = new DelegateCommand(param => ClearSearch(), (param) => CanClearSearch());
                }
                return _clearSearchCommand;
            }
        }
        private bool CanClearSearch()
        {
            return CurrentContent.DataContext is HomeViewModel;
        }
        private void ClearSearch()
        {
            (CurrentContent.DataContext as HomeViewModel).BufferViewModel.ClearSearch();
            NotifyPropertyChanged(nameof(GlobalSearch));
        }
        #endregion
        #region Logout
        private DelegateCommand _logoutCommand;
        public DelegateCommand LogoutCommand
        {
            get
            {
                if (_logoutCommand == null)
                {
                    _logoutCommand = new DelegateCommand(param => Logout(), (param) => CanLogout());
                }
                return _logoutCommand;
            }
        }
        private bool CanLogout()
        {
            return CurrentContent.DataContext is HomeViewModel;
        }
        private async Task Logout()
        {
            // Confirming logs the user out and closes the main window; declining leaves the
            // session as it is.
            if (await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, "Logout?", string.Empty, MessageDialogStyle.AffirmativeAndNegative))
            {
                LoginUtils.Logout();
                Application.Current.MainWindow.Close();
            }
        }
        #endregion
        private DelegateCommand _openNotificationListCommand;
        /// <summary>
        /// Its can-execute needs both the auto-doc feature and Home, and it is refreshed on every
        /// content swap and notification update.
        /// </summary>
        public DelegateCommand OpenNotificationListCommand
        {
            get
            {
                if (_openNotificationListCommand == null)
                {
                    _openNotificationListCommand = new DelegateCommand(param => OpenNotificationList(), (param) => CanOpenNotificationList());
                }
                return _openNotificationListCommand;
            }
        }
        #endregion
    }
}
