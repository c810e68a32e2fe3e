/*
 * Keeps a buffer of scanned pallet codes and shows the stored details of one pallet and its
 * related pallets. Each scan, keypad entry or manual entry goes through AddToBuffer, which splits
 * it on ';', trims each code to the length the licensed customer code calls for, and puts new
 * codes at the front of BufferReadings. Once two seconds pass with no new code,
 * OnValidationTickElapsed loads the front reading through LoadInformations. LoadInformations and
 * SearchGloballyAndLoadInformations share _currentCancellationToken and the lazily built
 * CancellationTokenSource, so starting a new load cancels the one still running. Both loads read
 * the database through WMSExecutionStrategy with a fresh context.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.ViewModel.Dialogs;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.Components.NotificationAlert;
using ERP.Domain.Utilities.MathExtensions;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using Jalvovik.WMS.UserControls.Sections.Utility;
using Notification.Wpf;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public partial class BufferViewModel : BaseViewModel
    {
        /// <summary>
        /// Read from the settings store on every get, and no change notification is raised, so a
        /// binding only sees a new value when it reads the property again.
        /// </summary>
        public bool IsPalletInformationEnabled
        {
            get { return AppSettings.GetValue<bool>("WMS.IsPalletInformationEnabled"); }
        }

        #region Fields
        private bool _isManual;
        private bool _isSearching;
        private bool _isLoadingInformations;
        /// <summary>
        /// The code of the pallet whose details are shown. It is set only when the related-pallet
        /// lookup finds that pallet, and cleared when a load starts or a reading is removed.
        /// </summary>
        private string _lastPalletSscc;
        private string _manualSscc;
        private string _globalSearch;
        private ObservableCollection<BufferReading> _bufferReadings;
        private ObservableCollection<RelatedPalletInformation> _relatedInformations;
        private PalletInformation _palletInformation;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Stays CancellationToken.None while no load is running. It is set to the running load's
        /// token, and a successful load sets it back to None.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;
        #endregion

        #region DataBinding Properties
        public DelegateCommand ShowInformationsCommand
        {
            // The command parameter is the code to show. ShowInformations ignores it while a load
            // is already running.
            get
            {
                if (_showInformationsCommand == null)
                    _showInformationsCommand = new DelegateCommand(param => ShowInformations((string)param));

                return _showInformationsCommand;
            }
        }

        public DelegateCommand AddToBufferReadsCommand
        {
            get
            {
                if (_addToBufferReadsCommand == null)
                    _addToBufferReadsCommand = new DelegateCommand(param => AddToBufferReads());

                return _addToBufferReadsCommand;
            }
        }

        public DelegateCommand ClearReadCommand
        {
            get
            {
                if (_clearReadCommand == null)
                    _clearReadCommand = new DelegateCommand(param => ClearRead());

                return _clearReadCommand;
            }
        }

        public DelegateCommand RemoveFromBufferCommand
        {
            get
            {
                // The command can run only while the code is still in the buffer. The
                // LastPalletSscc setter re-raises CanExecuteChanged so bound buttons refresh.
                if (_removeFromBufferCommand == null)
                    _removeFromBufferCommand = new DelegateCommand(param => RemoveFromBuffer((string)param), param => CanRemoveFromBuffer((string)param));

                return _removeFromBufferCommand;
            }
        }

        public bool IsManual
        {
            get { return _isManual; }
            // Each set mirrors the value to App.IsManualRead and clears ManualSscc before
            // CheckForKeyPad runs. Setting false stops that recursion, because CheckForKeyPad
            // returns early when IsManual is false.
            set
            {
                _isManual = value;
                App.IsManualRead = _isManual;
                ManualSscc = null;
                NotifyPropertyChanged("IsManual");
                CheckForKeyPad();
            }
        }

        /// <summary>
        /// Acts only under the LANDEBEX customer code and only in manual mode. It closes any open
        /// keypad before showing a new one, and a null dialog result, meaning the keypad was
        /// dismissed, leaves manual mode.
        /// </summary>
        public async Task CheckForKeyPad()
        {
            if(ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode")=="LANDEBEX")
            {  
                if (!IsManual) return;

                // A failed close is swallowed, so the new keypad opens even when no keypad was
                // showing.
                try
                {
                    DialogHost.Close("KeyPad");
                }
                catch (Exception ec) { }

                var result = await DialogHost.Show(new KeyPad(), "KeyPad");
                if (result != null)
                {
                    ManualSscc = result.ToString();
                    // AddToBufferReads sets IsManual back to false, which clears the entered code.
                    await AddToBufferReads();
                }
                else
                    IsManual = false;
            }
        }



        public bool IsSearching
        {
            get { return _isSearching; }
            // Entering or leaving search mode drops any typed search text. CheckForKeyPad does
            // nothing here unless manual mode is also on.
            set
            {
                _isSearching = value;
                GlobalSearch = null;
                NotifyPropertyChanged("IsSearching");
                CheckForKeyPad();
            }
        }

        public bool IsLoadingInformations
        {
            get { return _isLoadingInformations; }
            set
            {
                _isLoadingInformations = value;
                NotifyPropertyChanged("IsLoadingInformations");
            }
        }

        public string LastPalletSscc
        {
            get { return _lastPalletSscc; }
            set
            {
                _lastPalletSscc = value;
                NotifyPropertyChanged("LastPalletSscc");
                RemoveFromBufferCommand.RaiseCanExecuteChanged();
            }
        }

        public string ManualSscc
        {
            get { return _manualSscc; }
            set
            {
                _manualSscc = value;
                NotifyPropertyChanged("ManualSscc");
            }
        }

        public string GlobalSearch
        {
            get { return _globalSearch; }
            set
            {
                _globalSearch = value;
                NotifyPropertyChanged("GlobalSearch");
            }
        }

        public ObservableCollection<BufferReading> BufferReadings
        {
            // Created on first access. The newest reading sits at index 0 because AddToBuffer
            // inserts at the front.
            get
            {
                if (_bufferReadings == null)
                    _bufferReadings = new ObservableCollection<BufferReading>();

                return _bufferReadings;
            }
        }

        public ObservableCollection<RelatedPalletInformation> RelatedInformations
        {
            get
            {
                if (_relatedInformations == null)
                    _relatedInformations = new ObservableCollection<RelatedPalletInformation>();

                return _relatedInformations;
            }
        }

        public PalletInformation PalletInformation
        {
            get { return _palletInformation; }
            set
            {
                _palletInformation = value;
                NotifyPropertyChanged("PalletInformation");
            }
        }

        public CancellationTokenSource CancellationTokenSource
        {
            // Cancelled loads dispose the source and null the field, so the next access here
            // creates a fresh, uncancelled source.
            get
            {
                if (_cancellationTokenSource == null)
                    _cancellationTokenSource = new CancellationTokenSource();

                return _cancellationTokenSource;
            }
            set
            {
                _cancellationTokenSource = value;
            }
        }
        #endregion

        #region Constructors

        public BufferViewModel() : base(1)
        {
        }

        #endregion

        #region Overrides

        public override async Task OnValidationTickElapsed()
        {
            // Loads only after two quiet seconds since the last new code. Example: a code added at
            // 10:00:00.0 is skipped on a tick at 10:00:01.5 and loaded on a tick at 10:00:02.3.
            // Clearing _lastRead before the await keeps later ticks from loading it again.
            if (BufferReadings.Any() && _lastRead.HasValue)
            {
                if ((DateTime.Now - _lastRead.Value).TotalSeconds > 2L)
                {
                    // FirstOrDefault takes index 0, the code added most recently.
                    var toProcess = BufferReadings.FirstOrDefault();
                    if (toProcess != null)
                    {
                        _lastRead = null;
                        await LoadInformations(toProcess.Value);
                    }
                }
            }
        }

        #endregion

        #region Commands Methods
        private async Task AddToBufferReads()
        {
            // An empty entry is ignored and manual mode stays on.
            if (!string.IsNullOrEmpty(ManualSscc))
            {
                await AddToBuffer(ManualSscc);
                IsManual = false;
            }
        }

        private void ClearRead()
        {
            ManualSscc = null;
        }

        public void ClearSearch()
        {
            GlobalSearch = null;
        }

        public async Task SearchGlobally()
        {
            // Under LANDEBEX the search text comes from the keypad and the search runs at once. A
            // dismissed keypad searches nothing.
            if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX")
            {
                try
                {
                    DialogHost.Close("KeyPad");
                }
                catch (Exception ec) { }
                var result = await DialogHost.Show(new KeyPad(), "KeyPad");
                if (result != null)
                {
                    GlobalSearch = result.ToString();
                    await SearchGloballyAndLoadInformations();
                }
                return;
            }
                // Elsewhere the call works as a toggle. The first call opens search mode, a second
                // call with empty text closes it, and a call with text runs the search and then
                // leaves search mode.
                if (!IsSearching)
            {
                IsSearching = true;
                return;
            }
            else if (IsSearching && string.IsNullOrEmpty(GlobalSearch))
            {
                IsSearching = false;
                return;
            }

            await SearchGloballyAndLoadInformations();
            GlobalSearch = null;
            IsSearching = false;
        }

        /// <summary>
        /// Each ';'-separated part is handled on its own, so one read can add several codes. With
        /// skipIfAlreadyRead set, codes already in the buffer are left alone and no prompt is
        /// shown.
        /// </summary>
        public async Task AddToBuffer(string readString, bool skipIfAlreadyRead = false)
        {
            foreach (var ssccToProcess in readString.Split(';'))
            {
                var sscc = ssccToProcess;
                if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "RALMEVEX")
                {
                    // For these two customer codes only the last 18 characters are kept. Example:
                    // a 20-character read loses its first two characters.
                    if (sscc.Length > 18)
                    {
                        sscc = sscc.Substring(sscc.Length - 18);
                    }
                    
                }
                else if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "SYVAVIO")
                {
                    if (sscc.Length > 18)
                    {
                        sscc = sscc.Substring(sscc.Length - 18);
                    }

                }
                else if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "TELNOTO")
                {
                    // The read is first cut to its first 20 characters, then to the last 18 of
                    // those. Example: a 24-character read keeps characters 3 to 20.
                    if (sscc.Length > 20)
                    {
                        sscc = sscc.Substring(0, 20);
                    }
                    if (sscc.Length > 18)
                    {
                        sscc = sscc.Substring(sscc.Length - 18);
                    }



                }
                else if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "RENVIVAN")
                {
                    if (sscc.Length > 20)
                    {
                        sscc = sscc.Substring(0, 20);
                    }
                    if (sscc.Length > 18)
                    {
                        sscc = sscc.Substring(sscc.Length - 18);
                    }

                }
                else if (sscc.StartsWith("(") && sscc.Length > 18)
                {
                    sscc = sscc.Substring(sscc.Length - 18);

                }




                // A repeat scan does not update _lastRead, so it never starts a new load.
                if (BufferReadings.Any(x => x.Value == sscc))
                {
                    if (!skipIfAlreadyRead)
                    {
                        // When the setting is on and the existing reading is flagged as just
                        // produced, the reading is kept and only a message with an OK button is
                        // shown.
                        if (AppSettings.GetValue<bool>("Advanced.Serialization.DrCorr.Interfaces.DrOutput.PalletStatus.ProduceIsSuspended")
                            && BufferReadings.Any(x => x.Value == sscc && x.HasJustBeenProduced))
                        {
                            await ShouldPerform(Properties.Resources.Views_MainWindow_Menu_Items_ConfirmedPalletsReport_Text, MessageDialogStyle.Affirmative);


                        }
                        else if (AppSettings.GetValue<bool>("WMS.SouldAskToRemoveSsccAlreadyInBuffer"))
                        {
                            // With this setting the user is asked before the repeat scan removes
                            // the reading, and the shown details are cleared on removal.
                            if (await ShouldPerform($"{string.Format(Properties.Resources.WMS_ParseBuffer_PallerAlreadyInBuffer, sscc, Environment.NewLine)}", MessageDialogStyle.AffirmativeAndNegative))
                            {
                                BufferReadings.Remove(BufferReadings.First(x => x.Value == sscc));
                                LastPalletSscc = null;
                                PalletInformation = null;
                                RelatedInformations.Clear();
                            }
                        }
                        else
                        {
                            // Without either setting, a second scan of the same code removes it
                            // from the buffer.
                            BufferReadings.Remove(BufferReadings.First(x => x.Value == sscc));
                            LastPalletSscc = null;
                            PalletInformation = null;
                            RelatedInformations.Clear();
                        }
                    }
                }
                else
                {
                    var bufferReading = new BufferReading(sscc);
                    // Stamping _lastRead restarts the two-second wait, so a quick run of scans
                    // loads only the last one.
                    BufferReadings.Insert(0, bufferReading);
                    _lastRead = DateTime.Now;
                }
            }
        }

        public async Task<bool> ShouldPerform(string message, MessageDialogStyle messageDialogStyle)
        {
            // The main window is cast to a MetroWindow for the dialog. The returned bool is the
            // user's answer.
            return await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow, Properties.Resources.WMS_ParseBuffer_Warning, message, messageDialogStyle);
        }

        public bool CanRemoveFromBuffer(string param)
        {
            // Exact, case-sensitive match of the reading's Value against the parameter.
            return BufferReadings.Any(x => x.Value == param);
        }

        public void RemoveFromBuffer(string param)
        {
            // Removes only the first match and clears the shown pallet details with it.
            if (BufferReadings.Any(x => x.Value == param))
            {
                BufferReadings.Remove(BufferReadings.First(x => x.Value == param));
                LastPalletSscc = null;
                PalletInformation = null;
                RelatedInformations.Clear();
            }
        }

        public void ResetBuffer()
        {
            // Readings stay in the buffer and only their status goes back to ToRead.
            foreach (var bufferRead in BufferReadings)
                bufferRead.SetStatus(ReadingStatus.ToRead);
        }

        public async Task LoadInformations(string valueToSearch)
        {
            // A load is still running, so its source is cancelled and disposed. Nulling the field
            // makes the property getter build a new source for this call.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // The token is captured before the delay, so a second call arriving during the 200 ms
            // wait cancels this one. The checks below read this call's own token, as the field
            // then holds the newer call's.
            var cancellationToken = CancellationTokenSource.Token;
            _currentCancellationToken = cancellationToken;

            // The old results are cleared at once so stale rows do not stay on screen during the
            // new load.
            RelatedInformations.Clear();
            PalletInformation = null;
            // LastPalletSscc and IsLoadingInformations drive the UI and the command state, so they
            // are set on the main window's dispatcher.
            Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                LastPalletSscc = null;
                IsLoadingInformations = true;
            });

            await Task.Delay(200);
            try
            {
                // The pallet details come first. The cancellation check runs before the
                // related-pallet query so a superseded load does not start it.
                PalletInformation = await _loadPalletInformations(valueToSearch);
                cancellationToken.ThrowIfCancellationRequested();
                var result = await _loadRelatedInformations(valueToSearch);
                foreach (var r in result)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RelatedInformations.Add(r);
                }

                // Resetting to None on success stops the next call from cancelling a source that
                // has already finished.
                _currentCancellationToken = CancellationToken.None;
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                    NotifyPropertyChanged("RelatedInformations");
                });
            }
            catch (Exception exception)
            {
                // A load cancelled by a newer one is no error.
                if (!cancellationToken.IsCancellationRequested)
                {
                    NotificationAlertManager.Send("", exception.Message, NotificationType.Error);
                }
                // The loading flag is cleared on every failure, including cancellation, so the
                // busy indicator does not stay up.
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                });
            }
        }

        private async Task<PalletInformation> _loadPalletInformations(string valueToSearch)
        {
            // Each attempt opens its own context and disposes it. The strategy receives the
            // field's token as it stands at call time.
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // PaperRoll sites use _getPalletInformation. Every other WMS type uses the
                    // finished-good lookup.
                    switch (WMSSessionInfos.WMSType)
                    {
                        case WMSType.PaperRoll:
                            return await _getPalletInformation(valueToSearch, dbContext);
                        case WMSType.FinishedGood:
                        default:
                            return await _buildFinishedGoodInformations(dbContext, valueToSearch);
                    }
                }
            }, _currentCancellationToken);
        }

        /// <summary>
        /// Walks up FatherPalletId one query at a time until the pallet has a null or zero father.
        /// Example: pallet 7 has father 3 and pallet 3 has father 0, so pallet 3 is returned after
        /// two queries. FirstAsync throws when an id has no row.
        /// </summary>
        private async Task<Pallet> _getFirstAncestor(int palletId, ErpDatabaseContainer dbContext, List<string> includes = null)
        {
            IQueryable<Pallet> query = dbContext.Pallets.Where(x => x.Id == palletId);
            // The same includes are applied at every level, so the returned ancestor carries them.
            if (includes != null) foreach (string i in includes) query = query.Include(i);
            var pallet = await query.FirstAsync();

            if (pallet.FatherPalletId.IsNullOrZero()) return pallet;

            return await _getFirstAncestor(pallet.FatherPalletId.Value, dbContext, includes);
        }

        private async Task<PalletInformation> _buildFinishedGoodInformations(ErpDatabaseContainer dbContext, string valueToSearch)
        {
            var sscc= valueToSearch ;

            // The code is matched first against Sscc and then against ExternalReference.
            // Downloaded and deleted pallets are left out.
            var information = await GetLastPalletInformation(dbContext, x => x.Sscc == sscc && !x.HasBeenDownloaded && !x.IsDeleted);
            if (information == null)
                information = await GetLastPalletInformation(dbContext, x => x.ExternalReference == sscc && !x.HasBeenDownloaded && !x.IsDeleted);

            // Returns an empty object, not null, so PalletInformation ends up non-null even when
            // nothing matched.
            if (information == null)
                return new PalletInformation();

            return information;
        }

        private async Task<List<RelatedPalletInformation>> _loadRelatedInformations(string valueToSearch)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    Pallet firstPallet = null;
                    var sscc = valueToSearch;

                    // Uses the same Sscc-then-ExternalReference lookup as the finished-good
                    // details, with the production order row and its order loaded eagerly.
                    firstPallet = await dbContext.Pallets.Include("ProductionOrderRow.Order").Where(x => x.Sscc == sscc && !x.HasBeenDownloaded && !x.IsDeleted).FirstOrDefaultAsync();
                    if (firstPallet == null)
                        firstPallet = await dbContext.Pallets.Include("ProductionOrderRow.Order").Where(x => x.ExternalReference == sscc && !x.HasBeenDownloaded && !x.IsDeleted).FirstOrDefaultAsync();
                    if (firstPallet != null)
                    {
                        // LastPalletSscc is set only when a pallet matched, and that also
                        // re-evaluates RemoveFromBufferCommand.
                        LastPalletSscc = valueToSearch;
                        switch (WMSSessionInfos.WMSType)
                        {
                            case WMSType.PaperRoll:
                                // PaperRoll sites show no related pallets.
                                return new List<RelatedPalletInformation>();
                            case WMSType.FinishedGood:
                            default:
                                return await GetRelatedPalletsAsync(firstPallet, dbContext);
                        }
                    }

                    // No matching pallet gives an empty list, and LastPalletSscc stays null.
                    return new List<RelatedPalletInformation>();

                }
            }, _currentCancellationToken);
        }




        public async Task SearchGloballyAndLoadInformations()
        {
            // Cancels a running item load or search in the same way as LoadInformations, since
            // both share the token field and its source.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            RelatedInformations.Clear();
            PalletInformation = null;
            Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                LastPalletSscc = null;
                IsLoadingInformations = true;
            });
            // As in LoadInformations, the token is taken before the delay, so a call that arrives
            // during this wait cancels this one, and a cancelled search adds no rows.
            var cancellationToken = CancellationTokenSource.Token;
            _currentCancellationToken = cancellationToken;
            await Task.Delay(200);
            try
            {
                var result = await _searchGloballyAndLoadInformations();
                // Only one check is made, after the whole search returns, so a cancelled search
                // still runs its query but adds no rows.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var r in result)
                    RelatedInformations.Add(r);

                _currentCancellationToken = CancellationToken.None;
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                    NotifyPropertyChanged("RelatedInformations");
                });
            }
            catch (Exception exception)
            {
                // Cancelled searches end quietly. Other errors are shown as an error notification
                // with their message.
                if (!cancellationToken.IsCancellationRequested)
                {
                    NotificationAlertManager.Send("", exception.Message, NotificationType.Error);
                }
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                });
            }
        }

        private async Task<List<RelatedPalletInformation>> _searchGloballyAndLoadInformations()
        {
            // The strategy is given CancellationToken.None, so this search cannot be cut short by
            // the shared token.
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                return await SearchPallets();
            }, CancellationToken.None);
        }

        private async Task ShowInformations(string param)
        {
            // A click while a load runs is dropped rather than cancelling that load, unlike scans,
            // which cancel through LoadInformations.
            if (IsLoadingInformations)
                return;

            await LoadInformations(param);
        }
        #endregion
        #region Fields

        private DelegateCommand _showInformationsCommand;
        private DelegateCommand _addToBufferReadsCommand;
        private DelegateCommand _clearReadCommand;
        private DelegateCommand _removeFromBufferCommand;
        /// <summary>
        /// The time the last new code was added. Null means no code is waiting to be loaded.
        /// </summary>
        private DateTime? _lastRead;
        #endregion
    }
}
