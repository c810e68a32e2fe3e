/*
 * Runs the home screen of the WMS client. From the session's WMS type, the active license and the
 * app settings, it builds the list of functionalities and the choices for the main and left
 * panels. It then swaps the panels' user controls and disposes each outgoing panel's view model.
 * Selecting a functionality empties the shared BufferViewModel and replaces the current
 * functionality view model, and it may also change the main panel. On each validation tick the
 * current functionality processes the buffered readings, and each processed reading is removed on
 * the UI thread. The constructor merges a color theme into the application resources and, when
 * auto docs are available, builds their requests view model on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.UserControls.Inventory;
using Jalvovik.WMS.UserControls.Reservations;
using Jalvovik.WMS.UserControls.Sections.Buffer;
using Jalvovik.WMS.UserControls.Sections.FreshPallets;
using Jalvovik.WMS.UserControls.Sections.MaterialsPreparation;
using Jalvovik.WMS.UserControls.Sections.PaperRollsList;
using Jalvovik.WMS.UserControls.Sections.PalletMovementReturn;
using Jalvovik.WMS.UserControls.Sections.Transfers;
using Jalvovik.WMS.UserControls.Sections.Trips;
using Jalvovik.WMS.UserControls.Sections.UniversalRollInbound;
using Jalvovik.WMS.UserControls.Sections.WarehouseMap;
using Jalvovik.WMS.UserControls.Trips;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.FreshPallets;
using Jalvovik.WMS.ViewModel.Sections.Functionalities;
using Jalvovik.WMS.ViewModel.Sections.MaterialsPreparation;
using Jalvovik.WMS.ViewModel.Sections.PaperRollsList;
using Jalvovik.WMS.ViewModel.Sections.PalletMovementReturn;
using Jalvovik.WMS.ViewModel.Sections.Transfers;
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;
using Jalvovik.WMS.ViewModel.Sections.WMSAutoDocsRequests;
using Jalvovik.WMS.ViewModels.Inventory;
using Jalvovik.WMS.ViewModels.Reservations;
using Jalvovik.WMS.ViewModels.Trips;
using ERP.Database;
using ERP.Database.Authentication;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.Components.NotificationAlert;
using ERP.Domain.Helpers;
using ERP.Domain.Utilities.Images;
using ERP.Domain.Utilities.MathExtensions;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Notification.Wpf;

namespace Jalvovik.WMS.ViewModel.Sections.Home
{
    /// <summary>
    /// Overrides OnValidationTickElapsed from BaseViewModel so the base class can drive the buffer
    /// processing on each tick.
    /// </summary>
    public class HomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing fields for the two commands, created on first access and reused afterwards.
        /// </summary>
        private DelegateCommand _logoutCommand;
        private DelegateCommand _selectFunctionalityCommand;
        /// <summary>
        /// Theme dictionary loaded once in the constructor and merged into the application
        /// resources.
        /// </summary>
        private ResourceDictionary _templateResourceDictionary;

        #region Properties

        /// <summary>
        /// Ignores the command parameter. Logout first logs out through LoginUtils and then calls
        /// AfterLogout.
        /// </summary>
        public DelegateCommand LogoutCommand
        {
            get
            {
                if (_logoutCommand == null)
                {
                    _logoutCommand = new DelegateCommand(param =>
                    {
                        Logout();
                    });
                }

                return _logoutCommand;
            }
        }

        /// <summary>
        /// The parameter is cast to Functionality, so the bound element must pass one. The execute
        /// delegate discards the Task returned by SelectFunctionality, so the command returns while
        /// dialogs may still be open. CanExecute depends only on whether the current functionality
        /// is reading. For that reason OnValidationTickElapsed raises CanExecuteChanged before and
        /// after each read.
        /// </summary>
        public DelegateCommand SelectFunctionalityCommand
        {
            get
            {
                if (_selectFunctionalityCommand == null)
                {
                    _selectFunctionalityCommand =
                        new DelegateCommand(param => { SelectFunctionality((Functionality)param); },
                            param => { return CanSelectFunctionality((Functionality)param); });
                }

                return _selectFunctionalityCommand;
            }
        }

        /// <summary>
        /// Null until the constructor has loaded the theme. It is also null if the loaded resource
        /// is not a ResourceDictionary, because of the as cast.
        /// </summary>
        public ResourceDictionary TemplateResourceDictionary
        {
            get
            {
                return _templateResourceDictionary;
            }
        }

        /// <summary>
        /// Builds a new relative pack URI on each read. The constructor uses it when the daltonic
        /// theme setting is false.
        /// </summary>
        public Uri BaseTemplateUrl
        {
            get
            {
                return new Uri(
                        @"/Jalvovik.WMS;component/UserControls/Styles/MaterialDesign/Colors/Production.xaml",
                        UriKind.Relative);
            }
        }

        /// <summary>
        /// Loaded instead of BaseTemplateUrl when the "WMS.Theme.UseDaltonicTheme" setting is true.
        /// </summary>
        public Uri DaltonicTemplateUrl
        {
            get
            {
                return new Uri(
                        @"/Jalvovik.WMS;component/UserControls/Styles/MaterialDesign/Colors/ProductionDaltonic.xaml",
                        UriKind.Relative);
            }
        }

        /// <summary>
        /// Has no backing field and reads through to WMSConnectionInfos. Bindings refresh only when
        /// OnValidationTickElapsed raises the change notification.
        /// </summary>
        public DbConnectionState DbConnectionState
        {
            get
            {
                return WMSConnectionInfos.DbConnectionState;
            }
        }

        private Employee _employee;

        /// <summary>
        /// The setter also raises CurrentDepositDescription, so bindings re-run that property's
        /// database query after the employee changes.
        /// </summary>
        public Employee Employee
        {
            get
            {
                return _employee;
            }
            set
            {
                _employee = value;
                NotifyPropertyChanged("Employee");
                NotifyPropertyChanged("CurrentDepositDescription");
            }
        }

        /// <summary>
        /// Generated again on every read. With no employee set, it passes a fixed fallback name and
        /// an empty surname.
        /// </summary>
        public BitmapImage ProfilePic
        {
            get
            {
                return Images.GenerateProfilePic(Employee?.Name ?? "D", Employee?.Surname ?? string.Empty);
            }
        }

        /// <summary>
        /// Falls back to the session user's username when no employee is set.
        /// </summary>
        public string EmployeeString
        {
            get
            {
                return Employee != null ?
                    $"{Employee.Name} {Employee.Surname}" :
                    $"{WMSSessionInfos.UserModel.Entity.Username}";
            }
        }

        /// <summary>
        /// Each read opens a new context and runs the query inside a WMSExecutionStrategy. The
        /// result is null when no deposit has the session's deposit id.
        /// </summary>
        public string CurrentDepositDescription
        {
            get
            {
                return new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
                {
                    using var dbContext = new ErpDatabaseContainer(
                        ERP.Domain.DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);

                    var depositId = WMSSessionInfos.DepositId;
                    return dbContext.Deposits.Where(x => x.Id == depositId)
                        .Select(x => x.Description).FirstOrDefault();
                });
            }
        }

        /// <summary>
        /// AfterLogout is called by Logout. UpdateNotifications is called on the UI thread once the
        /// auto docs view model has been built.
        /// </summary>
        public Action AfterLogout { get; set; }
        public Action UpdateNotifications { get; set; }

        /// <summary>
        /// Created on first read, and this single instance is shared by the whole screen. It is
        /// passed to the warehouse map panel directly and to the other panels through getter
        /// lambdas. It is the DataContext of the informations panels, and OnValidationTickElapsed
        /// reads from it. Every functionality switch calls ResetBuffer on it.
        /// </summary>
        public BufferViewModel BufferViewModel
        {
            get
            {
                if (_bufferViewModel == null)
                {
                    _bufferViewModel = new BufferViewModel();
                }

                return _bufferViewModel;
            }
        }

        private BufferViewModel _bufferViewModel;

        /// <summary>
        /// Filled by BuildFunctionalities through _addFunctionality. After SelectFunctionality has
        /// run, at most one item has IsSelected set.
        /// </summary>
        public ObservableCollection<Functionality> Functionalities
        {
            get
            {
                if (_functionalities == null)
                {
                    _functionalities = new ObservableCollection<Functionality>();
                }

                return _functionalities;
            }
        }

        private ObservableCollection<Functionality> _functionalities;

        /// <summary>
        /// Computed on each read and null when no item is selected or the list is empty. Because it
        /// has no setter of its own, the code raises its change notification explicitly after
        /// building and after each selection.
        /// </summary>
        public Functionality SelectedFunctionality
        {
            get
            {
                return Functionalities.FirstOrDefault(x => x.IsSelected);
            }
        }

        /// <summary>
        /// If it is read before any selection, for example by CanSelectFunctionality or the first
        /// tick, it creates a location switch view model with false. That is the same view model
        /// the preselected LocationChange functionality uses.
        /// </summary>
        public UserControls.Sections.Functionalities.IFunctionalityViewModel CurrentFunctionalityViewModel
        {
            get
            {
                if (_currentFunctionalityViewModel == null)
                {
                    _currentFunctionalityViewModel =
                        new LocationSwitchFunctionalityViewModel(false)
                        {
                            GetWarehouseMapViewModel = () =>
                        {
                            return this.WarehouseMapViewModel;
                        }
                        };
                }


                return _currentFunctionalityViewModel;
            }
            set
            {
                _currentFunctionalityViewModel = value;
                // Every assigned view model is wired to reach the map panel. The lambda reads
                // WarehouseMapViewModel when it is called, so it follows later panel changes and
                // returns null while the map is not the main content.
                _currentFunctionalityViewModel.GetWarehouseMapViewModel = () =>
                {
                    return this.WarehouseMapViewModel;
                };
                NotifyPropertyChanged("CurrentFunctionalityViewModel");
            }
        }

        private UserControls.Sections.Functionalities.IFunctionalityViewModel _currentFunctionalityViewModel;

        private bool _isLoading;

        /// <summary>
        /// Set to true while BuildFunctionalities runs, and set back to false once it has added
        /// every functionality.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// Built once, on first read, for the WMS type current at that moment. The constructor
        /// takes the first key enumerated as the initial main panel.
        /// </summary>
        public Dictionary<ContentType, string> ContentTypesComboItems
        {
            get
            {
                if (_contentTypesComboItems == null)
                {
                    _contentTypesComboItems = new Dictionary<ContentType, string>();
                    _buildContentTypes(_contentTypesComboItems);
                }

                return _contentTypesComboItems;
            }
        }

        private Dictionary<ContentType, string> _contentTypesComboItems;

        /// <summary>
        /// The main panel control. Its DataContext is the panel's view model, and the strongly
        /// typed properties below read that view model.
        /// </summary>
        public UserControl CurrentContent
        {
            get { return _currentContent; }
            set
            {
                _currentContent = value;
                NotifyPropertyChanged("CurrentContent");
            }
        }

        private UserControl _currentContent;

        /// <summary>
        /// Does nothing when the value is unchanged, so the existing panel and its view model are
        /// kept. For example, switching between two transfer functionalities keeps one Transfers
        /// panel, and only its HolderDepositId is replaced. On a change, the panel is rebuilt
        /// before the notification is raised.
        /// </summary>
        public ContentType SelectedContentType
        {
            get { return _selectedContentType; }
            set
            {
                if (value != _selectedContentType)
                {
                    _selectedContentType = value;

                    _setCurrentContent(_selectedContentType);

                    NotifyPropertyChanged("SelectedContentType");
                }
            }
        }

        private ContentType _selectedContentType;

        /// <summary>
        /// Transfer, PalletMovementReturn and UniversalRollInbound are never added here. Those
        /// panels can only be reached through a functionality's ContentType, and
        /// SelectFunctionality leaves them when a functionality without a content type is chosen.
        /// </summary>
        private void _buildContentTypes(Dictionary<ContentType, string> contentTypesComboItems)
        {
            switch (WMSSessionInfos.WMSType)
            {
                case WMSType.PaperRoll:
                {
                    var warehouseMapPath =
                        $@"{DynaAssetsManager.GetWMSUtilitiesPath()}\PaperWarehouse.xls";
                    // The map is offered only when its spreadsheet exists in the utilities folder.
                    // File.Exists is false for a missing file and for one that cannot be accessed.
                    if (File.Exists(warehouseMapPath))
                    {
                        contentTypesComboItems.Add(ContentType.WarehouseMap, "WarehouseMap");
                    }

                    contentTypesComboItems.Add(ContentType.PaperRollsList, "PaperRollsList");

                    contentTypesComboItems.Add(ContentType.Inventory, "Inventory");

                    break;
                }
                // For non paper roll types the order is Trips, FreshPallets, the map if present,
                // Inventory, then the license-gated entries. Trips therefore becomes the initial
                // main panel.
                default:
                {
                    contentTypesComboItems.Add(ContentType.Trips, "Trips");
                    contentTypesComboItems.Add(ContentType.FreshPallets, "FreshPallets");

                    var warehouseMapPath =
                        $@"{DynaAssetsManager.GetWMSUtilitiesPath()}\Warehouse.xls";
                    if (File.Exists(warehouseMapPath))
                    {
                        contentTypesComboItems.Add(ContentType.WarehouseMap, "WarehouseMap");
                    }

                    contentTypesComboItems.Add(ContentType.Inventory, "Inventory");

                    // Compares the company code from the active license with ==, so the match is
                    // exact and case sensitive. The same code gates the Reservations functionality
                    // in BuildFunctionalities.
                    if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "TELNOTO")
                    {
                        contentTypesComboItems.Add(ContentType.MaterialsPreparation,
                            "MaterialsPreparation");
                    }

                    if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX")
                    {
                        contentTypesComboItems.Add(ContentType.Reservations,
                            "Reservations");
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Built once on first read, just like ContentTypesComboItems. The constructor takes the
        /// first key, BarcodeInformations, as the initial left panel.
        /// </summary>
        public Dictionary<LeftContentType, string> LeftContentTypesComboItems
        {
            get
            {
                if (_leftContentTypesComboItems == null)
                {
                    _leftContentTypesComboItems = new Dictionary<LeftContentType, string>();
                    _buildLeftContentTypes(_leftContentTypesComboItems);
                }

                return _leftContentTypesComboItems;
            }
        }

        private Dictionary<LeftContentType, string> _leftContentTypesComboItems;

        /// <summary>
        /// The left panel control. Its DataContext is the shared BufferViewModel, this
        /// HomeViewModel or a panel view model, depending on the panel.
        /// </summary>
        public UserControl CurrentLeftContent
        {
            get { return _currentLeftContent; }
            set
            {
                _currentLeftContent = value;
                NotifyPropertyChanged("CurrentLeftContent");
            }
        }

        private UserControl _currentLeftContent;

        /// <summary>
        /// Only a changed value rebuilds the left panel. SelectFunctionality calls
        /// _setCurrentLeftContent directly, which rebuilds the panel without touching this value.
        /// </summary>
        public LeftContentType SelectedLeftContentType
        {
            get { return _selectedLeftContentType; }
            set
            {
                if (value != _selectedLeftContentType)
                {
                    _selectedLeftContentType = value;

                    _setCurrentLeftContent(_selectedLeftContentType);

                    NotifyPropertyChanged("SelectedLeftContentType");
                }
            }
        }

        private LeftContentType _selectedLeftContentType;

        /// <summary>
        /// The paper roll type offers only barcode informations. The other types also offer the
        /// FreshPallets and Trips lists.
        /// </summary>
        private void _buildLeftContentTypes(Dictionary<LeftContentType, string> leftContentTypesComboItems)
        {
            switch (WMSSessionInfos.WMSType)
            {
                case WMSType.PaperRoll:
                {
                    leftContentTypesComboItems.Add(LeftContentType.BarcodeInformations,
                        "BarcodeInformations");
                    break;
                }
                default:
                {
                    leftContentTypesComboItems.Add(LeftContentType.BarcodeInformations,
                        "BarcodeInformations");
                    leftContentTypesComboItems.Add(LeftContentType.FreshPallets, "FreshPallets");
                    leftContentTypesComboItems.Add(LeftContentType.Trips, "Trips");
                    break;
                }
            }
        }

        #region StronglyTypedCurrentContent

        /// <summary>
        /// Each of these properties returns the main panel's view model only while CurrentContent
        /// is the matching control, and null otherwise. The as cast also gives null when the
        /// DataContext is of another type.
        /// </summary>
        public TripsViewModel TripsViewModel
        {
            get
            {
                if (this.CurrentContent is Trips)
                {
                    return this.CurrentContent.DataContext as TripsViewModel;
                }

                return null;
            }
        }

        public ReservationsViewModel ReservationsViewModel
        {
            get
            {
                if (this.CurrentContent is Reservations)
                {
                    return this.CurrentContent.DataContext as ReservationsViewModel;
                }

                return null;
            }
        }

        /// <summary>
        /// Read through the GetWarehouseMapViewModel lambda that the CurrentFunctionalityViewModel
        /// setter installs.
        /// </summary>
        public WarehouseMapViewModel WarehouseMapViewModel
        {
            get
            {
                if (this.CurrentContent is UserControls.Sections.WarehouseMap.WarehouseMap)
                {
                    return this.CurrentContent.DataContext as WarehouseMapViewModel;
                }

                return null;
            }
        }

        public InventoryViewModel InventoryViewModel
        {
            get
            {
                if (this.CurrentContent is Inventory)
                {
                    return this.CurrentContent.DataContext as InventoryViewModel;
                }

                return null;
            }
        }

        /// <summary>
        /// SelectFunctionality reads this only after it has switched the main panel to
        /// ContentType.Transfer, so a Transfers control is present at that point.
        /// </summary>
        public TransfersViewModel TransfersViewModel
        {
            get
            {
                if (this.CurrentContent is UserControls.Sections.Transfers.Transfers)
                {
                    return this.CurrentContent.DataContext as TransfersViewModel;
                }

                return null;
            }
        }

        /// <summary>
        /// Passed by value to PalletMovementReturnFunctionalityViewModel once, right after the
        /// matching panel has been created.
        /// </summary>
        public PalletMovementReturnViewModel PalletMovementReturnViewModel
        {
            get
            {
                if (this.CurrentContent is UserControls.Sections.PalletMovementReturn.PalletMovementReturn)
                {
                    return this.CurrentContent.DataContext as PalletMovementReturnViewModel;
                }

                return null;
            }
        }

        public UniversalRollInboundViewModel UniversalRollInboundViewModel
        {
            get
            {
                if (this.CurrentContent is UniversalRollInbound)
                {
                    return this.CurrentContent.DataContext as UniversalRollInboundViewModel;
                }

                return null;
            }
        }

        private WMSAutoDocsRequestsViewModel _wmsAutoDocsRequestsViewModel;

        /// <summary>
        /// Dispatcher.Invoke blocks the calling worker thread until the UI thread has stored the
        /// value and raised the notification.
        /// </summary>
        public WMSAutoDocsRequestsViewModel WMSAutoDocsRequestsViewModel
        {
            get { return _wmsAutoDocsRequestsViewModel; }
            set
            {
                // Set from the worker thread in _initializeNotifications, so it is marshalled to the
                // UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _wmsAutoDocsRequestsViewModel = value;
                    NotifyPropertyChanged("WMSAutoDocsRequestsViewModel");
                });
            }
        }

        /// <summary>
        /// Reads through to WMSAutoDocHelper. The constructor checks it once to decide whether to
        /// start building the notifications.
        /// </summary>
        public bool IsWMSAutoDocsActive
        {
            get
            {
                return WMSAutoDocHelper.IsWMSAutoDocAvailable;
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// The steps run in order: employee, panels, theme, functionalities, notifications. At this
        /// point the functionality list is still empty, so the left BarcodeInformations panel
        /// starts as Informations bound to the buffer.
        /// </summary>
        public HomeViewModel(Action afterLogout, Action updateNotifications)
            : base(2)
        {
            Employee = WMSSessionInfos.Employee;
            AfterLogout = afterLogout;
            UpdateNotifications = updateNotifications;

            // The fields are set directly so the setters below see a change from Blank and build
            // the first panels. With an empty choice list, FirstOrDefault yields the enum's
            // default value.
            _selectedContentType = ContentType.Blank;
            _selectedLeftContentType = LeftContentType.Blank;
            SelectedContentType = ContentTypesComboItems.Select(x => x.Key).FirstOrDefault();
            SelectedLeftContentType = LeftContentTypesComboItems.Select(x => x.Key).FirstOrDefault();

            // The setting selects which of the two color dictionaries is loaded.
            if (AppSettings.GetValue<bool>("WMS.Theme.UseDaltonicTheme"))
            {
                _templateResourceDictionary = Application.LoadComponent(DaltonicTemplateUrl) as ResourceDictionary;
            }
            else
            {
                _templateResourceDictionary = Application.LoadComponent(BaseTemplateUrl) as ResourceDictionary;
            }

            // Merged into the application-wide resources so its entries apply in every window, not
            // only in this view.
            Application.Current.Resources.MergedDictionaries.Add(TemplateResourceDictionary);

            // Not awaited. The method runs synchronously up to its Task.Delay and then the
            // constructor continues, so the list is filled after the constructor has returned.
            BuildFunctionalities();

            if (IsWMSAutoDocsActive)
            {
                // The task is discarded so the constructor does not wait for it. Exceptions thrown
                // inside it are not observed here.
                _ = _initializeNotifications();
            }
        }

        /// <summary>
        /// Builds the view model on a thread pool thread. Its setter moves the assignment onto the
        /// UI thread.
        /// </summary>
        private async Task _initializeNotifications()
        {
            await Task.Run(() =>
            {
                WMSAutoDocsRequestsViewModel = new WMSAutoDocsRequestsViewModel(WMSSessionInfos.DepositId);
                // The badge and the command state belong to the UI thread.
                Application.Current.Dispatcher.Invoke(() => UpdateNotifications?.Invoke());
            });
        }

        /// <summary>
        /// Runs on each validation tick: refreshes the connection indicator, then hands buffered
        /// reads to the current functionality, which reports each processed reading so it can be
        /// removed from the buffer on the UI thread.
        /// </summary>
        public override async Task OnValidationTickElapsed()
        {
            // Raises the notification so the connection indicator re-reads WMSConnectionInfos.
            Application.Current.MainWindow.Dispatcher.Invoke(() => { NotifyPropertyChanged("DbConnectionState"); });

            // ReadBuffer is called synchronously and its task is awaited below. Each reading it
            // reports as processed is removed from the buffer and the remove command's state is
            // refreshed. Both steps go through the main window's dispatcher because the buffer is
            // bound to the UI.
            var reading = CurrentFunctionalityViewModel.ReadBuffer(BufferViewModel.BufferReadings, bufferReading =>
            {
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    BufferViewModel.BufferReadings.Remove(bufferReading);
                    BufferViewModel.RemoveFromBufferCommand.RaiseCanExecuteChanged();
                });
            });
            // The functionality buttons are disabled while the read runs.
            SelectFunctionalityCommand.RaiseCanExecuteChanged();
            // Once the read has finished, the second CanExecuteChanged re-enables the
            // functionality buttons, since IsReading has gone back to false.
            await reading;
            SelectFunctionalityCommand.RaiseCanExecuteChanged();
        }

        #region Functionalities

        /// <summary>
        /// The order of the awaited builders is the display order. The general location change is
        /// always added first, so it is the one that starts selected.
        /// </summary>
        public async Task BuildFunctionalities()
        {
            Application.Current.MainWindow.Dispatcher.Invoke(() => { IsLoading = true; });

            // Because of this delay, nothing is added before the constructor that started this
            // method has returned.
            await Task.Delay(200);

            switch (WMSSessionInfos.WMSType)
            {
                case WMSType.PaperRoll:
                {
                    await this._buildLocationChangeFunctionality();
                    await this._buildUniversalRollInboundFunctionality();
                    await this._buildInventoryFunctionality();
                    break;
                }
                default:
                {
                    await this._buildLocationChangeFunctionality();
                    // The fresh pallets variant is added only when this serialization setting is
                    // on, and it is placed right after the general location change.
                    if (AppSettings.GetValue<bool>("Advanced.Serialization.DrCorr.Interfaces.DrOutput.PalletStatus.ProduceIsSuspended"))
                    {
                        await this._buildLocationChangeFunctionality(true);
                    }
                    await this._buildTripFunctionality();
                    // Uses the same license check as the Reservations entry in _buildContentTypes,
                    // so the functionality and its panel appear together.
                    if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX")
                    {
                        await this._buildReservationFunctionality();
                    }
                    await this._buildReturnFunctionality();
                    await this._buildInventoryFunctionality();
                    try
                    {
                        await this._buildTransferFunctionality();
                    }
                    catch (Exception ex)
                    {
                        // A failed deposit query leaves the transfers out; the build still ends.
                        NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
                    }

                    // The pallet movement return entry appears only when this app setting is true.
                    if (AppSettings.GetValue<bool>("WMS.IsPalletMovementReturnAvailable"))
                    {
                        await this._buildPalletMovementReturnFunctionality();
                    }

                    break;
                }
            }

            // Raising SelectedFunctionality lets bindings pick up the preselected location change
            // now that it is in the list.
            Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                NotifyPropertyChanged("SelectedFunctionality");
                IsLoading = false;
            });
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the items are added in the order the builders call
        /// it, and always on the UI thread.
        /// </summary>
        private void _addFunctionality(Functionality functionality)
        {
            Application.Current.MainWindow.Dispatcher.Invoke(() => { this.Functionalities.Add(functionality); });
        }

        /// <summary>
        /// Adds one Transfer functionality per target deposit. The target deposits are the session
        /// deposit's quality deposit, and every deposit that is UDC handled, shown on the WMS, not
        /// deleted and not the session deposit. The quality deposit is used only when it is set,
        /// differs from the session deposit and is UDC handled. It is added even if it is not shown
        /// or is deleted.
        /// </summary>
        private async Task _buildTransferFunctionality()
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                var depositId = WMSSessionInfos.DepositId;

                using var dbContext = new ErpDatabaseContainer(ERP.Domain.DatabaseContextManager.ConnectionStringsManager
                    .SelectedConnectionString);
                var qualityDeposit = await dbContext.Deposits.Where(x => x.Id == depositId)
                    .Where(x => x.QualityDepositId != null)
                    .Where(x => x.QualityDepositId != depositId)
                    .Select(x => x.QualityDeposit)
                    .Where(x => x.IsUdcHandled).FirstOrDefaultAsync();

                var udcDeposits = await dbContext.Deposits
                    .Where(x => x.IsUdcHandled && x.ShowOnWMS && !x.IsDeleted && x.Id != depositId)
                    .ToListAsync();

                // Both queries run on one context, so the same deposit comes back as the same
                // tracked instance. Distinct then drops the duplicate. For example, with quality
                // deposit 5 and listed deposits 3 and 5, the list is [3, 5, 5] and two
                // functionalities are built.
                if (qualityDeposit != null)
                    udcDeposits.Add(qualityDeposit);

                foreach (var deposit in udcDeposits.Distinct())
                {
                    // The title is the transfer resource text followed by the deposit description.
                    // HolderDepositId in CustomIds is what SelectFunctionality later reads to skip
                    // the deposit dialog.
                    var functionality = new Functionality()
                    {
                        FunctionalityType = FunctionalityType.Transfer,
                        Title = $"{Resources.WMS_FunctionalityType_Transfer} {deposit.Description}",
                        ContentType = ContentType.Transfer,
                        CustomIds = new Dictionary<string, int>() { { "HolderDepositId", deposit.Id } }
                    };

                    _addFunctionality(functionality);
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Has no ContentType, so selecting it keeps the current main panel when that panel is
        /// offered in the choices.
        /// </summary>
        private async Task _buildReturnFunctionality()
        {
            var functionality = new Functionality()
            {
                FunctionalityType = FunctionalityType.Return,
                Title = Resources.WMS_FunctionalityType_Return
            };

            _addFunctionality(functionality);
        }

        /// <summary>
        /// Its Trips content type makes selection open the Trips panel. It also makes the left
        /// barcode panel use LastTripReadAndInformations.
        /// </summary>
        private async Task _buildTripFunctionality()
        {
            var functionality = new Functionality()
            {
                FunctionalityType = FunctionalityType.Trip,
                ContentType = ContentType.Trips,
                Title = Resources.WMS_FunctionalityType_Trip
            };

            _addFunctionality(functionality);
        }

        /// <summary>
        /// Uses a literal title instead of a resource string. Selection opens the Reservations
        /// panel.
        /// </summary>
        private async Task _buildReservationFunctionality()
        {
            var functionality = new Functionality()
            {
                FunctionalityType = FunctionalityType.Reservation,
                ContentType = ContentType.Reservations,
                Title = "Picking Materiali"
            };

            _addFunctionality(functionality);
        }

        /// <summary>
        /// Used by both WMS types. Selection opens the Inventory panel.
        /// </summary>
        private async Task _buildInventoryFunctionality()
        {
            var functionality = new Functionality()
            {
                FunctionalityType = FunctionalityType.Inventory,
                ContentType = ContentType.Inventory,
                Title = Resources.WMS_FunctionalityType_Inventory
            };

            _addFunctionality(functionality);
        }

        /// <summary>
        /// Built only for the paper roll type. Selection opens the UniversalRollInbound panel,
        /// which is not one of the offered choices.
        /// </summary>
        private async Task _buildUniversalRollInboundFunctionality()
        {
            var functionality = new Functionality()
            {
                FunctionalityType = FunctionalityType.UniversalRollInbound,
                ContentType = ContentType.UniversalRollInbound,
                Title = Resources.WMS_FunctionalityType_UniversalRollInbound
            };

            _addFunctionality(functionality);
        }

        /// <summary>
        /// Exactly one of the two branches runs. Without the flag it builds the preselected general
        /// location change, which has no content type. With the flag it builds the fresh pallets
        /// variant, which opens the FreshPallets panel.
        /// </summary>
        private async Task _buildLocationChangeFunctionality(bool onlySuspended = false)
        {
            Functionality functionality = null;

            if (!onlySuspended)
            {
                functionality = new Functionality()
                {
                    IsSelected = true,
                    FunctionalityType = FunctionalityType.LocationChange,
                    Title = Resources.WMS_FunctionalityType_LocationChange
                };
            }

            if (onlySuspended)
            {
                functionality = new Functionality()
                {
                    FunctionalityType = FunctionalityType.FreshPalletsLocationChange,
                    ContentType = ContentType.FreshPallets,
                    Title = Resources.WMS_FunctionalityType_FreshPallets
                };
            }

            _addFunctionality(functionality);
        }

        private async Task _buildPalletMovementReturnFunctionality()
        {
            var functionality = new Functionality()
            {
                FunctionalityType = FunctionalityType.PalletMovementReturn,
                ContentType = ContentType.PalletMovementReturn,
                Title = Resources.WMS_FunctionalityType_PalletMovementReturn
            };

            _addFunctionality(functionality);
        }

        /// <summary>
        /// Logs out first and then runs the callback the owner supplied at construction.
        /// </summary>
        private void Logout()
        {
            Login.LoginUtils.Logout();
            AfterLogout();
        }

        /// <summary>
        /// The argument is not used. Reading CurrentFunctionalityViewModel may create the default
        /// location switch view model.
        /// </summary>
        private bool CanSelectFunctionality(Functionality functionality)
        {
            return !CurrentFunctionalityViewModel.IsReading;
        }

        /// <summary>
        /// Clicking the functionality that is already selected does nothing. Otherwise it asks for
        /// confirmation when needed and moves the selection. It then sets the main panel, replaces
        /// the functionality view model and refreshes the left informations panel.
        /// </summary>
        private async Task SelectFunctionality(Functionality functionality)
        {
            if (!functionality.IsSelected)
            {
                if (_isSwitchingFromLocationChangeToTransfer(
                        this.Functionalities.Where(x => x.IsSelected).FirstOrDefault(), functionality))
                {
                    // If the user says no, nothing has changed yet, so the previous functionality,
                    // panel and buffer stay as they were.
                    if (!await _confirmSwitchingFromLocationChangeToTransfer(functionality))
                    {
                        return;
                    }
                }

                // All flags are cleared before the new one is set, which keeps at most one item
                // selected.
                foreach (var item in this.Functionalities)
                {
                    item.IsSelected = false;
                }

                functionality.IsSelected = true;

                // Functionalities without their own content type keep the current panel, unless
                // that panel is not offered for this WMS type, in which case the first offered one
                // is chosen.
                if (functionality.ContentType != null)
                {
                    SelectedContentType = functionality.ContentType.Value;
                }
                else
                {
                    if (!ContentTypesComboItems.ContainsKey(SelectedContentType))
                    {
                        SelectedContentType = ContentTypesComboItems.Select(x => x.Key).FirstOrDefault();
                    }
                }

                // Every case disposes the old functionality view model and empties the buffer
                // before creating the new one. That loss of buffered readings is why a switch from
                // location change to transfer asks first.
                switch (functionality.FunctionalityType)
                {
                    case FunctionalityType.Transfer:
                        {
                            var depositDescription = string.Empty;

                            // Built transfers always carry HolderDepositId. If the key is missing,
                            // TryGetValue leaves holderDepositId at 0, which leads to the deposit
                            // dialog.
                            functionality.CustomIds.TryGetValue("HolderDepositId", out var holderDepositId);

                            if (!MathExtensions.IsNullOrZero(holderDepositId))
                            {
                                // The whole title, including the transfer prefix, becomes the
                                // description passed to TransferFunctionalityViewModel.
                                depositDescription = functionality.Title;
                            }

                            if (MathExtensions.IsNullOrZero(holderDepositId))
                            {
                                // A null result means no deposit was chosen, so holderDepositId
                                // stays 0.
                                var deposit = await DialogsManager.PromptDepositSelectionDialog(
                                                   WMSSessionInfos.DepositId, Application.Current.MainWindow as MetroWindow);

                                if (deposit != null)
                                {
                                    holderDepositId = deposit.Id;
                                    depositDescription = deposit.Description;
                                }
                            }

                            if (MathExtensions.IsNullOrZero(holderDepositId))
                            {
                                // Without a deposit, the selection falls back to the general
                                // location change. The old functionality view model and the buffer
                                // are left untouched, and the left panel refresh below is skipped.
                                functionality.IsSelected = false;
                                this.Functionalities.Where(x => x.FunctionalityType == FunctionalityType.LocationChange).First().IsSelected = true;
                                NotifyPropertyChanged("SelectedFunctionality");
                                return;
                            }

                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();
                            // TransfersViewModel is non-null here because the main panel was
                            // switched to ContentType.Transfer above.
                            TransfersViewModel.HolderDepositId = holderDepositId;

                            CurrentFunctionalityViewModel =
                                new TransferFunctionalityViewModel(holderDepositId, depositDescription, TransfersViewModel);
                            break;
                        }
                    case FunctionalityType.Return:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            CurrentFunctionalityViewModel = new ReturnFunctionalityViewModel();
                            break;
                        }
                    case FunctionalityType.Trip:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            // The getter is evaluated each time it is called, so it follows the
                            // trip currently open in the Trips panel. It is null when another
                            // panel is showing or no trip is open.
                            CurrentFunctionalityViewModel =
                                new TripFunctionalityViewModel(() =>
                                {
                                    return this.TripsViewModel?.CurrentTrip?.DataContext as TripLoadViewModel;
                                });
                            break;
                        }
                    case FunctionalityType.Reservation:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            // The getter reads the reservation open in the Reservations panel at
                            // call time, or null when none is open.
                            CurrentFunctionalityViewModel =
                                new ReservationFunctionalityViewModel(() =>
                                {
                                    return this.ReservationsViewModel?.CurrentReservation?.DataContext as ReservationLoadViewModel;
                                });
                            break;
                        }
                    case FunctionalityType.Inventory:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            // The getter reads the inventory open in the Inventory panel at call
                            // time, or null when none is open.
                            CurrentFunctionalityViewModel =
                                new InventoryFunctionalityViewModel(() =>
                                {
                                    return this.InventoryViewModel?.CurrentInventory?.DataContext as
                                        InventoryReadsViewModel;
                                });
                            break;
                        }
                    case FunctionalityType.LocationChange:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            // Uses the same false argument as the default view model the
                            // CurrentFunctionalityViewModel getter creates.
                            CurrentFunctionalityViewModel = new LocationSwitchFunctionalityViewModel(false);
                            break;
                        }
                    case FunctionalityType.FreshPalletsLocationChange:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            // The true argument is what tells this view model apart from the
                            // general location change.
                            CurrentFunctionalityViewModel = new LocationSwitchFunctionalityViewModel(true);
                            break;
                        }
                    case FunctionalityType.PalletMovementReturn:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            CurrentFunctionalityViewModel = new PalletMovementReturnFunctionalityViewModel(PalletMovementReturnViewModel);
                            break;
                        }
                    case FunctionalityType.UniversalRollInbound:
                        {
                            CurrentFunctionalityViewModel?.Dispose();
                            BufferViewModel.ResetBuffer();

                            // A getter is passed here rather than the view model itself, so each
                            // call reads the panel view model current at that time.
                            CurrentFunctionalityViewModel = new UniversalRollInboundFunctionalityViewModel(() =>
                            {
                                return UniversalRollInboundViewModel;
                            });

                            break;
                        }
                }

                // Only the barcode informations panels are rebuilt. _setCurrentLeftContent chooses
                // between them by the selected functionality, which is already updated at this
                // point. For example, choosing Trip gives LastTripReadAndInformations and then
                // choosing Inventory gives Informations. Lists shown on the left are left alone.
                if (this.CurrentLeftContent is Informations ||
                    this.CurrentLeftContent is LastTripReadAndInformations)
                {
                    _setCurrentLeftContent(LeftContentType.BarcodeInformations);
                }

                NotifyPropertyChanged("SelectedFunctionality");
            }
        }

        /// <summary>
        /// True only when leaving the general location change for a transfer while the buffer holds
        /// readings. An empty buffer switches without asking.
        /// </summary>
        private bool _isSwitchingFromLocationChangeToTransfer(Functionality from, Functionality to)
        {
            return from != null && from.FunctionalityType == FunctionalityType.LocationChange &&
                   to.FunctionalityType == FunctionalityType.Transfer &&
                   this.BufferViewModel.BufferReadings.Any();
        }

        /// <summary>
        /// The message reports how many buffered readings are pallets. For example, with three
        /// pallet readings and two other readings, the count is 3. The dialog result decides
        /// whether the switch goes ahead.
        /// </summary>
        private async Task<bool> _confirmSwitchingFromLocationChangeToTransfer(Functionality functionality)
        {
            return await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow,
                functionality.Title,
                string.Format(Resources.WMS_ParseBuffer_TransferWithLoadedBuffer,
                    this.BufferViewModel.BufferReadings.Select(x => x.RelatedObject)
                        .Where(x => x != null && x is Pallet).Count()),
                MessageDialogStyle.AffirmativeAndNegative);
        }

        /// <summary>
        /// Disposes the outgoing panel's view model unless it is this HomeViewModel, which outlives
        /// every panel. Known panels are disposed through their concrete type, and any other panel
        /// through IDisposable. The DataContext and the control are cleared before the new panel is
        /// created, so bindings drop the disposed model.
        /// </summary>
        private void _setCurrentContent(ContentType contentType)
        {
            if (CurrentContent != null)
            {
                if (!(CurrentContent.DataContext is HomeViewModel))
                {
                    if (CurrentContent is Trips)
                    {
                        (CurrentContent.DataContext as TripsViewModel).Dispose();
                    }
                    else if (CurrentContent is UserControls.Sections.WarehouseMap.WarehouseMap)
                    {
                        (CurrentContent.DataContext as WarehouseMapViewModel).Dispose();
                    }
                    else if (CurrentContent is Inventory)
                    {
                        (CurrentContent.DataContext as InventoryViewModel).Dispose();
                    }
                    else if (CurrentContent is UserControls.Sections.FreshPallets.FreshPallets)
                    {
                        (CurrentContent.DataContext as FreshPalletsViewModel).Dispose();
                    }
                    else if (CurrentContent is UserControls.Sections.MaterialsPreparation.MaterialsPreparation)
                    {
                        (CurrentContent.DataContext as MaterialsPreparationViewModel).Dispose();
                    }
                    else if (CurrentContent is UserControls.Sections.PaperRollsList.PaperRollsList)
                    {
                        (CurrentContent.DataContext as PaperRollsListViewModel).Dispose();
                    }
                    else if (CurrentContent is UserControls.Sections.Transfers.Transfers)
                    {
                        (CurrentContent.DataContext as TransfersViewModel).Dispose();
                    }
                    else if (CurrentContent is UserControls.Sections.PalletMovementReturn.PalletMovementReturn)
                    {
                        (CurrentContent.DataContext as PalletMovementReturnViewModel).Dispose();
                    }
                    else if (CurrentContent is UniversalRollInbound)
                    {
                        (CurrentContent.DataContext as UniversalRollInboundViewModel).Dispose();
                    }
                    else if (CurrentContent is Reservations)
                    {
                        (CurrentContent.DataContext as ReservationsViewModel).Dispose();
                    }
                    else
                    {
                        (CurrentContent.DataContext as IDisposable).Dispose();
                    }

                    CurrentContent.DataContext = null;
                    CurrentContent = null;
                }
            }

            // Each panel builds its own view model. The panels that touch the buffer get this
            // screen's BufferViewModel, either directly or through a getter.
            switch (contentType)
            {
                case ContentType.Trips:
                {
                    CurrentContent = new Trips();
                    break;
                }
                case ContentType.Reservations:
                {
                    CurrentContent = new Reservations();
                    break;
                }
                case ContentType.WarehouseMap:
                {
                    CurrentContent = new UserControls.Sections.WarehouseMap.WarehouseMap(BufferViewModel);
                    break;
                }
                case ContentType.Inventory:
                {
                    CurrentContent = new Inventory();
                    break;
                }
                case ContentType.FreshPallets:
                {
                    CurrentContent = new UserControls.Sections.FreshPallets.FreshPallets(() => { return BufferViewModel; });
                    break;
                }
                case ContentType.MaterialsPreparation:
                {
                    CurrentContent = new UserControls.Sections.MaterialsPreparation.MaterialsPreparation(() => { return BufferViewModel; });
                    break;
                }
                case ContentType.PaperRollsList:
                {
                    CurrentContent = new UserControls.Sections.PaperRollsList.PaperRollsList(() => { return BufferViewModel; });
                    break;
                }
                case ContentType.Transfer:
                {
                    CurrentContent = new UserControls.Sections.Transfers.Transfers(() => { return BufferViewModel; });
                    break;
                }
                case ContentType.PalletMovementReturn:
                {
                    CurrentContent = new UserControls.Sections.PalletMovementReturn.PalletMovementReturn(() => { return BufferViewModel; });
                    break;
                }
                case ContentType.UniversalRollInbound:
                {
                    CurrentContent = new UniversalRollInbound(() => { return BufferViewModel; });
                    break;
                }
                // Blank creates no panel. After an outgoing panel has been disposed, the main area
                // stays empty.
                case ContentType.Blank:
                {
                    // Ignore
                    break;
                }
            }
        }

        /// <summary>
        /// The informations panels are not disposed because their DataContext is the shared
        /// BufferViewModel, which must survive. LastTripReadAndInformations is bound to this
        /// HomeViewModel, so the outer check skips it entirely and it is simply replaced.
        /// </summary>
        private void _setCurrentLeftContent(LeftContentType contentType)
        {
            if (CurrentLeftContent != null)
            {
                if (!(CurrentLeftContent.DataContext is HomeViewModel))
                {
                    if (!(CurrentLeftContent is Informations) && !(CurrentLeftContent is PaperRollInformations))
                    {
                        if (CurrentLeftContent is LeftFreshPallets)
                        {
                            (CurrentLeftContent.DataContext as FreshPalletsViewModel).Dispose();
                        }
                        else if (CurrentLeftContent is LeftTrips)
                        {
                            (CurrentLeftContent.DataContext as TripsViewModel).Dispose();
                        }
                        else
                        {
                            (CurrentLeftContent.DataContext as IDisposable).Dispose();
                        }
                    }

                    CurrentLeftContent.DataContext = null;
                    CurrentLeftContent = null;
                }
            }

            switch (contentType)
            {
                case LeftContentType.BarcodeInformations:
                {
                    switch (WMSSessionInfos.WMSType)
                    {
                        case WMSType.PaperRoll:
                        {
                            CurrentLeftContent = new PaperRollInformations() { DataContext = BufferViewModel };

                            break;
                            }
                        default:
                        {
                            // With a Trips content functionality selected, the left panel is bound
                            // to this view model rather than to the buffer. In every other case it
                            // is the plain informations panel.
                            if (SelectedFunctionality != null &&
                                SelectedFunctionality.ContentType != null &&
                                SelectedFunctionality.ContentType == ContentType.Trips)
                            {
                                CurrentLeftContent =
                                    new LastTripReadAndInformations() { DataContext = this };
                            }
                            else
                            {
                                CurrentLeftContent = new Informations() { DataContext = BufferViewModel };
                            }

                            break;
                        }
                    }

                    break;
                }
                case LeftContentType.FreshPallets:
                {
                    CurrentLeftContent = new LeftFreshPallets(() => { return BufferViewModel; });
                    break;
                }
                case LeftContentType.Trips:
                {
                    // The TripsViewModel is created here, so it is disposed when the left panel
                    // changes. Its loading action routes a trip chosen in the left list to
                    // _leftCustomTripLoading.
                    CurrentLeftContent = new LeftTrips()
                    {
                        DataContext = new TripsViewModel()
                        {
                            LeftCustomTripLoadingAction = _leftCustomTripLoading
                        }
                    };

                    break;
                }
            }
        }

        /// <summary>
        /// Proceeds only when no selected functionality has a content type other than Trips. For
        /// example, Return or Trip allows it, while Inventory ignores the request. The main panel
        /// switches to Trips, or keeps the existing Trips panel when it is already shown, and
        /// starts loading the trip.
        /// </summary>
        private void _leftCustomTripLoading(int tripId)
        {
            if (!Functionalities.Any(x => x.IsSelected && x.ContentType != null &&
                                          x.ContentType != ContentType.Trips))
            {
                SelectedContentType = ContentType.Trips;
                (CurrentContent.DataContext as TripsViewModel).StartTripLoading(tripId);
                // Going back to barcode informations disposes the left list's TripsViewModel,
                // which is the model that invoked this action.
                SelectedLeftContentType = LeftContentType.BarcodeInformations;
            }
        }

        #endregion
    }
}
