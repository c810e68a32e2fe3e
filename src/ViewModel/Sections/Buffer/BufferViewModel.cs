using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.ViewModel.Dialogs;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components;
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

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public class BufferViewModel : BaseViewModel
    {
        public bool IsPalletInformationEnabled
        {
            get { return AppSettings.GetValue<bool>("WMS.IsPalletInformationEnabled"); }
        }

        #region Fields
        private bool _isManual;
        private bool _isSearching;
        private bool _isLoadingInformations;
        private string _lastPalletSscc;
        private string _manualSscc;
        private string _globalSearch;
        private ObservableCollection<BufferReading> _bufferReadings;
        private ObservableCollection<RelatedPalletInformation> _relatedInformations;
        private PalletInformation _palletInformation;
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _currentCancellationToken = CancellationToken.None;
        #endregion

        #region DataBinding Properties
        public DelegateCommand ShowInformationsCommand
        {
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
                if (_removeFromBufferCommand == null)
                    _removeFromBufferCommand = new DelegateCommand(param => RemoveFromBuffer((string)param), param => CanRemoveFromBuffer((string)param));

                return _removeFromBufferCommand;
            }
        }

        public bool IsManual
        {
            get { return _isManual; }
            set
            {
                _isManual = value;
                // The manual flag is mirrored into App so that code outside this view model can
                // read it. Each switch clears the typed code.
                App.IsManualRead = _isManual;
                ManualSscc = null;
                NotifyPropertyChanged("IsManual");
                CheckForKeyPad();
            }
        }

        /// <summary>
        /// This applies only to one company code and only in manual mode. It opens the keypad, and
        /// a result adds the code to the buffer straight away. Cancelling leaves manual mode.
        /// </summary>
        public async Task CheckForKeyPad()
        {
            if(ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode")=="LANDEBEX")
            {  
                if (!IsManual) return;

                try
                {
                    DialogHost.Close("KeyPad");
                }
                catch (Exception ec) { }

                var result = await DialogHost.Show(new KeyPad(), "KeyPad");
                if (result != null)
                {
                    ManualSscc = result.ToString();
                    await AddToBufferReads();
                }
                else
                    IsManual = false;
            }
        }



        public bool IsSearching
        {
            get { return _isSearching; }
            set
            {
                _isSearching = value;
                GlobalSearch = null;
                NotifyPropertyChanged("IsSearching");
                // CheckForKeyPad returns early unless IsManual is set, so toggling search opens
                // the keypad only while manual entry is on.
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
                // Remove availability depends on LastPalletSscc, so the command has to re-query
                // CanExecute after each change.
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

        /// <summary>
        /// This runs on the base class timer. A read is processed only after the buffer has been
        /// quiet for more than 2 seconds, so a burst of scans settles first. Clearing _lastRead
        /// makes each burst trigger one load. It is always the newest reading, since AddToBuffer
        /// inserts at index 0.
        /// </summary>
        public override async Task OnValidationTickElapsed()
        {
            if (BufferReadings.Any() && _lastRead.HasValue)
            {
                if ((DateTime.Now - _lastRead.Value).TotalSeconds > 2L)
                {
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
            // For this company code the search text comes from an on-screen keypad. Any keypad
            // that is already open is closed first so that only one is shown. Cancelling the
            // keypad does nothing.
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
                // Outside the keypad flow the first call only opens the search field, and a call
                // with empty text closes it. Only a call with text actually runs the search, and
                // then the field is reset.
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

        public async Task AddToBuffer(string readString, bool skipIfAlreadyRead = false)
        {
            // The input may hold several codes separated by ';', and each one is handled
            // separately. An empty segment, for example from a trailing ';', is still added as an
            // empty code.
            foreach (var ssccToProcess in readString.Split(';'))
            {
                var sscc = ssccToProcess;
                // The licensed company code chooses how a scanned string is cut down to an
                // 18-character code. The last 18 characters are kept, which drops any leading
                // prefix. Example: a 20-character scan "0012345678901234567890" becomes
                // "12345678901234567890"'s final 18 characters.
                if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "RALMEVEX")
                {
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
                    // For these formats the first 20 characters are kept first, which drops any
                    // trailing data. Then the last 18 of those are kept. So a 26-character scan
                    // becomes characters 3 to 20 of the original.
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




                // Scanning a code that is already in the buffer acts as a toggle, and with
                // skipIfAlreadyRead nothing happens. Under the produce-suspended setting, a
                // just-produced pallet is never removed; the user only sees a message. Otherwise
                // the code is removed, either after confirmation or straight away, depending on
                // the setting.
                if (BufferReadings.Any(x => x.Value == sscc))
                {
                    if (!skipIfAlreadyRead)
                    {
                        if (AppSettings.GetValue<bool>("Advanced.Serialization.DrCorr.Interfaces.DrOutput.PalletStatus.ProduceIsSuspended")
                            && BufferReadings.Any(x => x.Value == sscc && x.HasJustBeenProduced))
                        {
                            await ShouldPerform(Infralution.Localization.Wpf.Properties.Resources.Views_MainWindow_Menu_Items_ConfirmedPalletsReport_Text, MessageDialogStyle.Affirmative);


                        }
                        else if (AppSettings.GetValue<bool>("WMS.SouldAskToRemoveSsccAlreadyInBuffer"))
                        {
                            var shouldPerform = await ShouldPerform($"{string.Format(Properties.Resources.WMS_ParseBuffer_PallerAlreadyInBuffer, sscc, Environment.NewLine)}", MessageDialogStyle.AffirmativeAndNegative);
                            if (shouldPerform)
                            {
                                // Removing a reading also clears the displayed details, because
                                // they may belong to the code that was removed.
                                BufferReadings.Remove(BufferReadings.First(x => x.Value == sscc));
                                LastPalletSscc = null;
                                PalletInformation = null;
                                RelatedInformations.Clear();
                            }
                        }
                        else
                        {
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
                    // New reads go to the front, and _lastRead restarts the 2-second quiet window
                    // checked in OnValidationTickElapsed.
                    BufferReadings.Insert(0, bufferReading);
                    _lastRead = DateTime.Now;
                }
            }
        }

        public async Task<bool> ShouldPerform(string message, MessageDialogStyle messageDialogStyle)
        {
            return await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow, Properties.Resources.WMS_ParseBuffer_Warning, message, messageDialogStyle);
        }

        public bool CanRemoveFromBuffer(string param)
        {
            return BufferReadings.Any(x => x.Value == param);
        }

        public void RemoveFromBuffer(string param)
        {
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
            foreach (var bufferRead in BufferReadings)
                bufferRead.SetStatus(ReadingStatus.ToRead);
        }

        public async Task LoadInformations(string valueToSearch)
        {
            // A newer load cancels any load still in flight. The token is reset to None only after
            // a load completes, so a non-None token means an earlier call has not finished.
            // Cancelling and dropping the source lets the CancellationTokenSource getter create a
            // fresh one for this call.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // The token is captured before the delay, so a second call arriving during the 200 ms
            // wait cancels this one.
            _currentCancellationToken = CancellationTokenSource.Token;

            RelatedInformations.Clear();
            PalletInformation = null;
            Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                LastPalletSscc = null;
                IsLoadingInformations = true;
            });

            // This short pause gives a quicker follow-up request time to cancel this one before
            // any database work starts.
            await Task.Delay(200);
            try
            {
                PalletInformation = await _loadPalletInformations(valueToSearch);
                // Each cancellation check stops a superseded load from writing its results over
                // those of the newer request.
                _currentCancellationToken.ThrowIfCancellationRequested();
                var result = await _loadInformations(valueToSearch);
                foreach (var r in result)
                {
                    _currentCancellationToken.ThrowIfCancellationRequested();
                    RelatedInformations.Add(r);
                }

                // Resetting to None marks that no load is running, so the next call will not
                // cancel a source that has already finished.
                _currentCancellationToken = CancellationToken.None;
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                    NotifyPropertyChanged("RelatedInformations");
                });
            }
            catch (Exception exception)
            {
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                });
            }
        }

        private async Task<PalletInformation> _loadPalletInformations(string valueToSearch)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    switch (WMSSessionInfos.WMSType)
                    {
                        case WMSType.PaperRoll:
                            return await _buildPaperRollInformations(dbContext, valueToSearch);
                        case WMSType.FinishedGood:
                        default:
                            return await _buildFinishedGoodInformations(dbContext, valueToSearch);
                    }
                }
            }, _currentCancellationToken);
        }

        private async Task<PalletInformation> _buildPaperRollInformations(ErpDatabaseContainer dbContext, string valueToSearch)
        {
            IQueryable<Pallet> query = dbContext.Pallets.Where(x => x.Sscc == valueToSearch || x.ExternalReference == valueToSearch);

            Pallet pallet = null;
            Pallet fatherPallet = null;

            List<string> includes = new List<string>() { "FatherPallet", "FatherPallet.NextLevelContentPallets.PaperRoll.Order", "FatherPallet.Location", "FatherPallet.NextLevelContentPallets.PaperRoll.PaperRollType.Paper", "PaperRoll.PaperRollType.Paper", "FatherPallet.PaperRoll" };
            foreach (string i in includes) query = query.Include(i);
            pallet = await query.FirstOrDefaultAsync();
            if (pallet == null) return null;
            // A paper-roll pallet with no father pallet is its own top level. A child is walked up
            // to its root only when UsageState is null. A child with a UsageState set leaves
            // fatherPallet null, so the method returns null.
            if (pallet.FatherPallet == null)
            {
                fatherPallet = pallet;
            }
            else if (pallet.UsageState == null)
            {
                // The climb works on already loaded navigation properties. Only FatherPallet and
                // its own includes were loaded, so this climbs at most the levels that were
                // included.
                while (true)
                {
                    if (pallet.FatherPallet != null)
                    {
                        pallet = pallet.FatherPallet;
                    }
                    else break;
                }
                fatherPallet = pallet;
            }

            if (fatherPallet == null) return null;

            // A top-level pallet that has been downloaded gives an empty information object, not
            // null, so the screen shows blanks instead of "not found".
            if (fatherPallet.HasBeenDownloaded) return new PalletInformation();

            // The display text uses the original pallet for roll fields and fatherPallet for
            // location, state and reference. After the climb above, both refer to the same root.
            return new PalletInformation()
            {
                Location = fatherPallet.Location == null ? "---" : fatherPallet.Location.Name,
                PaperType = pallet.PaperRoll.PaperType == PaperType.Piece ? Properties.Resources.Models_PalletInformation_Type_Piece : pallet.PaperRoll.PaperType == PaperType.Separator ? Properties.Resources.Models_PalletInformation_Type_Separator : Properties.Resources.Models_PalletInformation_Type_Rope,
                State = fatherPallet.State == PalletState.Closed ? Properties.Resources.Models_PalletInformation_State_Closed : fatherPallet.State == PalletState.Validated ? Properties.Resources.Models_PalletInformation_State_Confirmed : Properties.Resources.Models_PalletInformation_State_InProduction,
                Paper = FormatExtensions.FormattedPaperUnitSimple(pallet.PaperRoll?.PaperRollType?.Paper),
                OrderReferencePaperTypePair = $"{FormatExtensions.FormattedPaperUnitSimple(pallet.PaperRoll?.PaperRollType?.Paper)}({(pallet.PaperRoll.PaperType == PaperType.Piece ? Properties.Resources.Models_PalletInformation_Type_Piece : pallet.PaperRoll.PaperType == PaperType.Separator ? Properties.Resources.Models_PalletInformation_Type_Separator : Properties.Resources.Models_PalletInformation_Type_Rope)})",
                Reference = fatherPallet.Reference,
                PaperPalletSummary = pallet.GetContentSummary(),
                PaperFactoryReference = $"{Properties.Resources.WMS_ParseBuffer_FactoryReference}: {FormatExtensions.FormattedFactoryReference(fatherPallet.PaperRoll?.Order)}",
                PaperLot = $"{Properties.Resources.WMS_ParseBuffer_Lot}: {(fatherPallet.State == PalletState.Closed || fatherPallet.State == PalletState.Validated ? FormatExtensions.FormattedLot(pallet.PaperRoll.Order) : ((pallet.FatherPallet.NumberPaperRoll ?? 0) != 0 ? (pallet.FatherPallet.IsSeparator ? Properties.Resources.Models_PalletInformation_None : (((fatherPallet.NumberPaperWeb ?? 0) + 1) / (fatherPallet.FatherPallet?.NumberPaperRoll ?? fatherPallet.NumberPaperRoll).Value).ToString()) : Properties.Resources.Models_PalletInformation_NumberPaperRollNotSet))}",
                ReceptionQualityStatus = pallet.PaperRoll.ReceptionQualityStatus == ReceptionQualityStatus.Ok ? Properties.Resources.Models_ReceptionQualityStatus_Ok : pallet.PaperRoll.ReceptionQualityStatus == ReceptionQualityStatus.Ng ? Properties.Resources.Models_ReceptionQualityStatus_Ng : Properties.Resources.Models_ReceptionQualityStatus_WaitingVerification
            };
        }
        /// <summary>
        /// This follows FatherPalletId recursively, using one query per level, until it reaches a
        /// pallet with a null or zero father. FirstAsync throws if an id on the chain does not
        /// exist.
        /// </summary>
        private async Task<Pallet> _getFirstAncestor(int palletId, ErpDatabaseContainer dbContext, List<string> includes = null)
        {
            IQueryable<Pallet> query = dbContext.Pallets.Where(x => x.Id == palletId);
            if (includes != null) foreach (string i in includes) query = query.Include(i);
            var pallet = await query.FirstAsync();

            if (pallet.FatherPalletId.IsNullOrZero()) return pallet;

            return await _getFirstAncestor(pallet.FatherPalletId.Value, dbContext, includes);
        }

        /// <summary>
        /// The SSCC is tried first, and the external reference is used only if no SSCC matches.
        /// Downloaded or deleted pallets are never shown. When nothing matches, an empty object is
        /// returned, not null.
        /// </summary>
        private async Task<PalletInformation> _buildFinishedGoodInformations(ErpDatabaseContainer dbContext, string valueToSearch)
        {
            var sscc= valueToSearch ;

            var information = await _getFinishedGoodInformations(dbContext, x => x.Sscc == sscc && !x.HasBeenDownloaded && !x.IsDeleted);
            if (information == null)
                information = await _getFinishedGoodInformations(dbContext, x => x.ExternalReference == sscc && !x.HasBeenDownloaded && !x.IsDeleted);

            if (information == null)
                return new PalletInformation();

            return information;
        }

        private async Task<PalletInformation> _getFinishedGoodInformations(ErpDatabaseContainer dbContext, System.Linq.Expressions.Expression<Func<Pallet, bool>> expression)
        {
            // Only the displayed columns are projected, and Take(1) keeps the query to a single
            // row. The fields marked "---" are not loaded at all.
            var query = dbContext.Pallets.Where(expression)
                                .Select(x => new
                                {
                                    x.Reference,
                                    x.CreationDateTime,
                                    x.CustomerReference,
                                    x.Location,
                                    x.Supplier,
                                    x.Quantity
                                }).Take(1);

            var result = await query.FirstOrDefaultAsync();
            if (result == null)
                return null;

            return new PalletInformation()
            {
                FabricationDateTime = result.CreationDateTime,
                BestBeforeDateTime = "---",
                CustomerReference = result.CustomerReference,
                ProductDesignation1 = "---",
                ProductDesignation2 = "---",
                ProductReferenceCode = "---",
                Quantity = (decimal)result.Quantity,
                ProductionSupplier = result.Supplier.Name,
                Supplier = "---",
                Location = result.Location == null ? "---" : result.Location.Name
            };
        }

        private async Task<List<RelatedPalletInformation>> _loadInformations(string valueToSearch)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    Pallet firstPallet = null;
                    var sscc = valueToSearch;

                    // This uses the same SSCC-then-external-reference order as
                    // _buildFinishedGoodInformations, so the details and the related lists refer
                    // to the same pallet.
                    firstPallet = await dbContext.Pallets.Include("ProductionOrderRow.Order").Where(x => x.Sscc == sscc && !x.HasBeenDownloaded && !x.IsDeleted).FirstOrDefaultAsync();
                    if (firstPallet == null)
                        firstPallet = await dbContext.Pallets.Include("ProductionOrderRow.Order").Where(x => x.ExternalReference == sscc && !x.HasBeenDownloaded && !x.IsDeleted).FirstOrDefaultAsync();
                    if (firstPallet != null)
                    {
                        // LastPalletSscc is set only when a pallet is found. That is what enables
                        // RemoveFromBufferCommand for it.
                        LastPalletSscc = valueToSearch;
                        switch (WMSSessionInfos.WMSType)
                        {
                            case WMSType.PaperRoll:
                                // Paper-roll sessions have no related-stock lists.
                                return new List<RelatedPalletInformation>();
                            case WMSType.FinishedGood:
                            default:
                                return await _buildFinishedGoodRelatedInformations(dbContext, firstPallet);
                        }
                    }

                    return new List<RelatedPalletInformation>();

                }
            }, _currentCancellationToken);
        }

        /// <summary>
        /// This builds five lists of stock that has not been downloaded or deleted, each grouped by
        /// location: same order row, same customer reference, same product, same customer and same
        /// trip. The queries are deferred and run one by one when AddRange enumerates them, all on
        /// the same context.
        /// </summary>
        private async Task<List<RelatedPalletInformation>> _buildFinishedGoodRelatedInformations(ErpDatabaseContainer dbContext, Pallet pallet)
        {
            var informations = new List<RelatedPalletInformation>();
            var productionOrderRow = pallet.ProductionOrderRow;

            // The order row is matched by both ProductionOrderId and RowNumber, because a row
            // number alone is repeated across orders. The description has the form "order.row",
            // for example "ABC.03".
            var sameOrderPallets = dbContext.Pallets.Where(x => x.ProductionOrderRow.ProductionOrderId == productionOrderRow.ProductionOrderId && x.ProductionOrderRow.RowNumber == productionOrderRow.RowNumber && !x.HasBeenDownloaded && !x.IsDeleted)
                            .Select(x => new
                            {
                                PalletId = x.Id,
                                Location = x.Location.Name,
                                Order = x.ProductionOrderRow.Order.Reference,
                                RowNumber = x.ProductionOrderRow.RowNumber,
                                Quantity = x.Quantity
                            })
                            .GroupBy(x => new { x.Location, x.Order, x.RowNumber })
                            .Select(x => new
                            {
                                PalletIds = x.Select(p => p.PalletId),
                                Location = x.Key.Location,
                                Order = x.Key.Order,
                                RowNumber = x.Key.RowNumber,
                                Pallets = x.Count(),
                                Quantity = x.Sum(p => p.Quantity)
                            })
                            .Select(x => new RelatedPalletInformation()
                            {
                                PalletIds = x.PalletIds.ToList(),
                                Type = PalletInformationType.SameOrder,
                                Location = x.Location,
                                Description = $"{x.Order}.{x.RowNumber.ToString("00")}",
                                Pallets = x.Pallets,
                                Quantity = x.Quantity
                            });

            var sameReferenceClientPallets = dbContext.Pallets.Where(x => x.CustomerReference == pallet.CustomerReference && !x.HasBeenDownloaded && !x.IsDeleted)
                                 .Select(x => new
                                 {
                                     PalletId = x.Id,
                                     Location = x.Location.Name,
                                     CustomerReference = x.CustomerReference,
                                     Order = x.ProductionOrderRow.Order.Reference,
                                     RowNumber = x.ProductionOrderRow.RowNumber,
                                     Quantity = x.Quantity
                                 })
                                 .GroupBy(x => new { x.Location, x.CustomerReference, x.Order, x.RowNumber })
                                 .Select(x => new
                                 {
                                     PalletIds = x.Select(p => p.PalletId),
                                     Location = x.Key.Location,
                                     CustomerReference = x.Key.CustomerReference,
                                     Order = x.Key.Order,
                                     RowNumber = x.Key.RowNumber,
                                     Pallets = x.Count(),
                                     Quantity = x.Sum(p => p.Quantity)
                                 })
                                 .GroupBy(x => new { x.Location, x.CustomerReference })
                                 .Select(x => new
                                 {
                                     PalletIds = x.Select(p => p.PalletIds).SelectMany(p => p),
                                     Location = x.Key.Location,
                                     CustomerReference = x.Key.CustomerReference,
                                     Order = x.Min(p => p.Order),
                                     RowNumber = x.Min(p => p.RowNumber),
                                     Pallets = x.Sum(p => p.Pallets),
                                     Quantity = x.Sum(p => p.Quantity)
                                 })
                                 .Select(x => new RelatedPalletInformation()
                                 {
                                     PalletIds = x.PalletIds.ToList(),
                                     Type = PalletInformationType.SameCustomerReference,
                                     Location = x.Location,
                                     Description = x.CustomerReference,
                                     FullDescription = $"{x.Order}.{x.RowNumber.ToString("00")}",
                                     Pallets = x.Pallets,
                                     Quantity = x.Quantity
                                 });

            var sameProductPallets = dbContext.Pallets.Where(x => x.ProductReferenceCode == pallet.ProductReferenceCode && !x.HasBeenDownloaded && !x.IsDeleted)
                         .Select(x => new
                         {
                             PalletId = x.Id,
                             Location = x.Location.Name,
                             Product = x.ProductDesignation1,
                             Quantity = x.Quantity
                         })
                         .GroupBy(x => new { x.Location, x.Product })
                         .Select(x => new
                         {
                             PalletIds = x.Select(p => p.PalletId),
                             Location = x.Key.Location,
                             Product = x.Key.Product,
                             Pallets = x.Count(),
                             Quantity = x.Sum(p => p.Quantity)
                         })
                         .Select(x => new RelatedPalletInformation()
                         {
                             PalletIds = x.PalletIds.ToList(),
                             Type = PalletInformationType.SameProduct,
                             Location = x.Location,
                             Description = x.Product,
                             Pallets = x.Pallets,
                             Quantity = x.Quantity
                         });

            // Customers are matched on the order's ClientReference but labelled with Client.Name.
            // Two clients with the same name at one location would form separate groups with the
            // same label.
            var sameCustomerPallets = dbContext.Pallets.Where(x => x.ProductionOrderRow.Order.ClientReference == productionOrderRow.Order.ClientReference && !x.HasBeenDownloaded && !x.IsDeleted)
                       .Select(x => new
                       {
                           PalletId = x.Id,
                           Location = x.Location.Name,
                           Customer = x.ProductionOrderRow.Order.Client.Name,
                           Quantity = x.Quantity
                       })
                       .GroupBy(x => new { x.Location, x.Customer })
                       .Select(x => new
                       {
                           PalletIds = x.Select(p => p.PalletId),
                           Location = x.Key.Location,
                           Customer = x.Key.Customer,
                           Pallets = x.Count(),
                           Quantity = x.Sum(p => p.Quantity)
                       })
                       .Select(x => new RelatedPalletInformation()
                       {
                           PalletIds = x.PalletIds.ToList(),
                           Type = PalletInformationType.SameCustomer,
                           Location = x.Location,
                           Description = x.Customer,
                           Pallets = x.Pallets,
                           Quantity = x.Quantity
                       });

            // The trip label joins the path with the initial loading date in the configured
            // format, for example "PATH(date)". The grouping is done on this text.
            var sameOrderToDeliverPallets = dbContext.Pallets.Where(x => x.ProductionOrderRow.Order.TripId == productionOrderRow.Order.TripId && !x.HasBeenDownloaded && !x.IsDeleted)
                              .Select(x => new
                              {
                                  PalletId = x.Id,
                                  Location = x.Location.Name,
                                  Trip = x.ProductionOrderRow.Order.Trip.Path + "(" + x.ProductionOrderRow.Order.InitialTotalLoadingDateTime.ToString(AppSettings.GetValue("Global.DateFormat")) + ")",
                                  Quantity = x.Quantity
                              })
                              .GroupBy(x => new { x.Location, x.Trip })
                              .Select(x => new
                              {
                                  PalletIds = x.Select(p => p.PalletId),
                                  Location = x.Key.Location,
                                  Trip = x.Key.Trip,
                                  Pallets = x.Count(),
                                  Quantity = x.Sum(p => p.Quantity)
                              })
                              .Select(x => new RelatedPalletInformation()
                              {
                                  PalletIds = x.PalletIds.ToList(),
                                  Type = PalletInformationType.SameTrip,
                                  Location = x.Location,
                                  Description = x.Trip,
                                  Pallets = x.Pallets,
                                  Quantity = x.Quantity
                              });

            informations.AddRange(sameOrderPallets);
            informations.AddRange(sameReferenceClientPallets);
            informations.AddRange(sameProductPallets);
            informations.AddRange(sameCustomerPallets);
            informations.AddRange(sameOrderToDeliverPallets);

            return informations;
        }




        public async Task SearchGloballyAndLoadInformations()
        {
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
            await Task.Delay(200);

            // Here the token is taken after the delay, not before it as in LoadInformations. A
            // call that arrives during this wait cancels the previous source rather than this one.
            _currentCancellationToken = CancellationTokenSource.Token;
            try
            {
                var result = await _searchGloballyAndLoadInformations();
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
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoadingInformations = false;
                });
            }
        }

        private async Task<List<RelatedPalletInformation>> _searchGloballyAndLoadInformations()
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    IQueryable<Pallet> baseQuery = dbContext.Pallets.Where(x => !x.HasBeenDownloaded && !x.IsDeleted);
                    // A leading '.' switches on order-reference matching for the rest of the text.
                    // Example: ".1234" matches orders whose reference contains "1234".
                    var orderReference = !String.IsNullOrEmpty(GlobalSearch) && GlobalSearch[0] == '.' ? GlobalSearch.Substring(1) : null;

                    IQueryable<Pallet> palletsForCurrentDate;

                    // Input that IdExtensions.IsId accepts is treated as a pallet id and matches
                    // only that pallet. Any other text is matched against several text fields
                    // using Contains.
                    if (IdExtensions.IsId(GlobalSearch))
                    {
                        var id = Convert.ToInt32(GlobalSearch);
                        palletsForCurrentDate = baseQuery.Where(x => x.Id == id);
                    }
                    else
                    {
                        palletsForCurrentDate = baseQuery.Where(x => x.ProductReferenceCode == GlobalSearch ||
                                orderReference != null && x.ProductionOrderRow.Order.Reference.Contains(orderReference) ||
                                x.CustomerReference != null && x.CustomerReference.Contains(GlobalSearch) ||
                                x.Sscc.Contains(GlobalSearch) || x.ProductDesignation1.Contains(GlobalSearch) ||
                                x.ProductDesignation2.Contains(GlobalSearch) || x.Reference.Contains(GlobalSearch) ||
                                x.ExternalReference.Contains(GlobalSearch));
                    }

                    var informations = new List<RelatedPalletInformation>();
                    // Rows are grouped in the database once by every dimension together. The five
                    // lists are then built in memory by re-grouping these rows, so each pallet
                    // appears in exactly one row of each list.
                    var oneLevelInformations = await palletsForCurrentDate
                                     .OrderBy(x => x.Id)
                                     .Select(x => new
                                     {
                                         PalletId = x.Id,
                                         Location = x.Location.Name,
                                         Quantity = x.Quantity,
                                         Order = x.ProductionOrderRow.Order.Reference,
                                         RowNumber = x.ProductionOrderRow.RowNumber,
                                         CustomerReference = x.CustomerReference,
                                         Product = x.ProductDesignation1,
                                         Customer = x.ProductionOrderRow.Order.Client.Name,
                                         Trip = x.ProductionOrderRow.Order.Trip.Path + "(" + x.ProductionOrderRow.Order.InitialTotalLoadingDateTime.ToString(AppSettings.GetValue("Global.DateFormat")) + ")"
                                     })
                                     .GroupBy(x => new { x.Location, x.Order, x.RowNumber, x.CustomerReference, x.Product, x.Customer, x.Trip })
                                     .Select(x => new
                                     {
                                         PalletIds = x.Select(p => p.PalletId),
                                         Location = x.Key.Location,
                                         Pallets = x.Count(),
                                         Quantity = x.Sum(p => p.Quantity),
                                         Order = x.Key.Order,
                                         RowNumber = x.Key.RowNumber,
                                         CustomerReference = x.Key.CustomerReference,
                                         Product = x.Key.Product,
                                         Customer = x.Key.Customer,
                                         Trip = x.Key.Trip
                                     })
                                     .ToListAsync();
                    informations.AddRange(oneLevelInformations.Select(x => new RelatedPalletInformation()
                    {
                        PalletIds = x.PalletIds.ToList(),
                        Type = PalletInformationType.SameOrder,
                        Location = x.Location,
                        Description = $"{x.Order}.{x.RowNumber.ToString("00")}",
                        Pallets = x.Pallets,
                        Quantity = x.Quantity
                    }));

                    informations.AddRange(oneLevelInformations.GroupBy(x => new { x.Location, x.CustomerReference }).Select(x => new
                    {
                        PalletIds = x.Select(p => p.PalletIds).SelectMany(p => p),
                        Location = x.Key.Location,
                        CustomerReference = x.Key.CustomerReference,
                        Order = x.Min(p => p.Order),
                        RowNumber = x.Min(p => p.RowNumber),
                        Pallets = x.Sum(p => p.Pallets),
                        Quantity = x.Sum(p => p.Quantity)
                    })
                    .Select(x => new RelatedPalletInformation()
                    {
                        PalletIds = x.PalletIds.ToList(),
                        Type = PalletInformationType.SameCustomerReference,
                        Location = x.Location,
                        Description = x.CustomerReference,
                        FullDescription = $"{x.Order}.{x.RowNumber.ToString("00")}",
                        Pallets = x.Pallets,
                        Quantity = x.Quantity
                    }));

                    informations.AddRange(oneLevelInformations.GroupBy(x => new { x.Location, x.Product })
                        .Select(x => new
                        {
                            PalletIds = x.Select(p => p.PalletIds).SelectMany(p => p),
                            Location = x.Key.Location,
                            Product = x.Key.Product,
                            Pallets = x.Sum(p => p.Pallets),
                            Quantity = x.Sum(p => p.Quantity)
                        })
                        .Select(x => new RelatedPalletInformation()
                        {
                            PalletIds = x.PalletIds.ToList(),
                            Type = PalletInformationType.SameProduct,
                            Location = x.Location,
                            Description = x.Product,
                            Pallets = x.Pallets,
                            Quantity = x.Quantity
                        }));

                    informations.AddRange(oneLevelInformations.GroupBy(x => new { x.Location, x.Customer })
                        .Select(x => new
                        {
                            PalletIds = x.Select(p => p.PalletIds).SelectMany(p => p),
                            Location = x.Key.Location,
                            Customer = x.Key.Customer,
                            Pallets = x.Sum(p => p.Pallets),
                            Quantity = x.Sum(p => p.Quantity)
                        })
                        .Select(x => new RelatedPalletInformation()
                        {
                            PalletIds = x.PalletIds.ToList(),
                            Type = PalletInformationType.SameCustomer,
                            Location = x.Location,
                            Description = x.Customer,
                            Pallets = x.Pallets,
                            Quantity = x.Quantity
                        }));

                    informations.AddRange(oneLevelInformations.GroupBy(x => new { x.Location, x.Trip })
                        .Select(x => new
                        {
                            PalletIds = x.Select(p => p.PalletIds).SelectMany(p => p),
                            Location = x.Key.Location,
                            Trip = x.Key.Trip,
                            Pallets = x.Sum(p => p.Pallets),
                            Quantity = x.Sum(p => p.Quantity)
                        })
                        .Select(x => new RelatedPalletInformation()
                        {
                            PalletIds = x.PalletIds.ToList(),
                            Type = PalletInformationType.SameTrip,
                            Location = x.Location,
                            Description = x.Trip,
                            Pallets = x.Pallets,
                            Quantity = x.Quantity
                        }));

                    return informations;
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Clicks are ignored while a load is running. Replacing a load in progress is handled only
        /// by calls that come from the buffer timer.
        /// </summary>
        private async Task ShowInformations(string param)
        {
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
        private DateTime? _lastRead;
        #endregion
    }
}
