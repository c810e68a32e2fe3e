/*
 * Lists the current user's automatic document requests for one deposit and lets finished ones be
 * printed. GetWMSAutoDocsRequests reads requests created since the start of yesterday from the
 * database and merges them into the bound ObservableCollection in place. The merge drops old or
 * vanished rows, moves changed rows to the top and prepends new ones. It then refreshes the count,
 * the print command's state and each row's age text. Five filter flags behave as a group: setting
 * any one clears the other four. Each row is a WMSAutoDocsRequestWrapper, which derives its
 * status, message, age, document number and printability from its WMSAutoDocRequest, some through
 * its own database queries.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.ViewModel;
using ERP.Database;
using ERP.Database.Views;
using ERP.Domain;
using ERP.Domain.Components.NotificationAlert;
using ERP.Domain.Helpers;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.WMSAutoDocsRequests
{
    /// <summary>
    /// Nothing in this class calls GetWMSAutoDocsRequests itself, so the list stays empty until
    /// that method is invoked.
    /// </summary>
    public class WMSAutoDocsRequestsViewModel : BaseContentViewModel
    {
        private DelegateCommand _printCommand;

        /// <summary>
        /// Created on first read. The parameter is cast with `as`, so anything that is not a
        /// wrapper reaches CanPrint as null and the command is disabled.
        /// </summary>
        public DelegateCommand PrintCommand => _printCommand ?? (_printCommand = new DelegateCommand(
                (param) => Print(param as WMSAutoDocsRequestWrapper),
                (param) => CanPrint(param as WMSAutoDocsRequestWrapper)));

        private int _wmsAutoDocsRequestsCount;

        /// <summary>
        /// The setter raises a change notification even when the value is unchanged; it is assigned
        /// only at the end of a successful merge.
        /// </summary>
        public int WMSAutoDocsRequestsCount
        {
            get
            {
                return _wmsAutoDocsRequestsCount;
            }
            set
            {
                _wmsAutoDocsRequestsCount = value;
                NotifyPropertyChanged(nameof(WMSAutoDocsRequestsCount));
            }
        }

        private ObservableCollection<WMSAutoDocsRequestWrapper> _wmsAutoDocsRequestWrapper;

        /// <summary>
        /// Created once and then edited in place rather than replaced, so bindings follow the
        /// Insert and Remove calls made during a refresh.
        /// </summary>
        public ObservableCollection<WMSAutoDocsRequestWrapper> WMSAutoDocsRequestWrappers => _wmsAutoDocsRequestWrapper ?? (_wmsAutoDocsRequestWrapper = new ObservableCollection<WMSAutoDocsRequestWrapper>());

        private bool _viewGenerated;

        /// <summary>
        /// All five filter setters store the given value, then clear the other four backing fields
        /// directly, bypassing their setters so they do not call each other. They then raise change
        /// notifications for all five through _notifyFilters. Setting a flag to false therefore
        /// leaves all five false.
        /// </summary>
        public bool ViewGenerated
        {
            get
            {
                return _viewGenerated;
            }
            set
            {
                _viewGenerated = value;
                _viewPendings = false;
                _viewAll = false;
                _viewErrors = false;
                _viewRequests = false;
                _notifyFilters();
            }
        }

        private bool _viewRequests;

        public bool ViewRequests
        {
            get
            {
                return _viewRequests;
            }
            set
            {
                _viewRequests = value;
                _viewPendings = false;
                _viewAll = false;
                _viewGenerated = false;
                _viewErrors = false;
                _notifyFilters();
            }
        }

        private bool _viewPendings;

        public bool ViewPendings
        {
            get
            {
                return _viewPendings;
            }
            set
            {
                _viewPendings = value;
                _viewRequests = false;
                _viewAll = false;
                _viewGenerated = false;
                _viewErrors = false;
                _notifyFilters();
            }
        }

        private bool _viewErrors;

        public bool ViewErrors
        {
            get
            {
                return _viewErrors;
            }
            set
            {
                _viewErrors = value;
                _viewRequests = false;
                _viewAll = false;
                _viewGenerated = false;
                _viewPendings = false;
                _notifyFilters();
            }
        }

        /// <summary>
        /// Starts true, so the screen opens on the unfiltered view.
        /// </summary>
        private bool _viewAll = true;

        public bool ViewAll
        {
            get
            {
                return _viewAll;
            }
            set
            {
                _viewAll = value;
                _viewRequests = false;
                _viewErrors = false;
                _viewGenerated = false;
                _viewPendings = false;
                _notifyFilters();
            }
        }

        /// <summary>
        /// Read from the session once, when the view model is built; every refresh filters on this
        /// id.
        /// </summary>
        private int _userId = WMSSessionInfos.UserModel.Entity.Id;
        private string _depositCode;

        /// <summary>
        /// Resolves the deposit code once through the base class's DbContext. An unknown id leaves
        /// it null, and the in-memory filter then keeps only requests whose DepositCode is also
        /// null.
        /// </summary>
        public WMSAutoDocsRequestsViewModel(int depositId) : base(2)
        {
            _depositCode = DbContext.Deposits.Where(x => x.Id == depositId).Select(x => x.Code).FirstOrDefault();
        }

        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Creates a source whenever the backing field is null, so a read after
        /// GetWMSAutoDocsRequests clears it yields a fresh source.
        /// </summary>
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
        /// <summary>
        /// None marks that no load is in flight; any other value marks that a load has started and
        /// not yet finished.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;

        private bool _isLoading;

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; NotifyPropertyChanged("IsLoading"); }
        }

        /// <summary>
        /// If a previous load is still marked in flight, its source is cancelled, disposed and
        /// cleared before this load takes a new token. The awaits use ConfigureAwait(true), so the
        /// code after each await resumes on the captured context, which WPF requires for edits to a
        /// bound collection when the caller is on the UI thread.
        /// </summary>
        public async Task GetWMSAutoDocsRequests()
        {
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
            await Task.Delay(200).ConfigureAwait(true);

            _currentCancellationToken = CancellationTokenSource.Token;
            try
            {
                // The whole load and merge runs inside the execution strategy, and each run of the
                // lambda opens its own context on the selected connection string.
                await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
                {
                    using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                    {
                        var wmsAutoDocRequests = new List<WMSAutoDocsRequestWrapper>();

                        var today = DateTime.Today;
                        var yesterday = today.AddDays(-1);

                        // Keeps rows that are not deleted and are either unprocessed, or processed
                        // with a type containing "GenerateFile", or containing "Print" but not
                        // "And". A processed "CreateOutboundAndPrint" is dropped, while a
                        // processed "GenerateFileAndPrint" is kept through the GenerateFile test.
                        // Dates are compared by day only. The deposit test runs in memory after
                        // ToList.
                        wmsAutoDocRequests.AddRange(dbContext.WMSAutoDocRequests
                            .Where(x => !x.IsDeleted && (!x.Processed || (x.Processed && (x.RequestType.Contains("GenerateFile") || (x.RequestType.Contains("Print") && !x.RequestType.Contains("And"))))))
                            .Where(x => DbFunctions.TruncateTime(x.CreatedAt) >= DbFunctions.TruncateTime(yesterday))
                            .Where(x => x.ApplicantUserId == _userId)
                            .ToList()
                            .Where(x => x.DepositCode == _depositCode)
                            .Select(x => new WMSAutoDocsRequestWrapper(x)));

                        // Iterates over a copy so rows can be removed from the bound collection
                        // inside the loop. The "removed" and "update" tests are exact opposites,
                        // so each row either leaves the list or is checked for changes.
                        foreach (var wrapper in WMSAutoDocsRequestWrappers.ToList())
                        {
                            //remove only if the date filter has changed
                            if (wrapper.CreatedAtLocalTime.Date < yesterday)
                            {
                                WMSAutoDocsRequestWrappers.Remove(wrapper);
                                continue;
                            }

                            //remove deleted requests.
                            if (!wmsAutoDocRequests.Select(x => x.WMSAutoDocRequest.Id).Contains(wrapper.WMSAutoDocRequest.Id))
                            {
                                WMSAutoDocsRequestWrappers.Remove(wrapper);
                            }

                            //update if value changed
                            if (wmsAutoDocRequests.Select(x => x.WMSAutoDocRequest.Id).Contains(wrapper.WMSAutoDocRequest.Id))
                            {
                                // Compares only Pending, the derived Message, AttachmentPath and
                                // Processed. If any of them differs, the old wrapper is replaced
                                // by the freshly read one at index 0. For example, a row at index
                                // 3 that turns from pending to processed moves to the top as a new
                                // object.
                                var item = wmsAutoDocRequests.Where(x => x.WMSAutoDocRequest.Id == wrapper.WMSAutoDocRequest.Id).FirstOrDefault();
                                if (item.WMSAutoDocRequest.Pending != wrapper.WMSAutoDocRequest.Pending ||
                                    item.Message != wrapper.Message ||
                                    item.WMSAutoDocRequest.AttachmentPath != wrapper.WMSAutoDocRequest.AttachmentPath ||
                                    item.WMSAutoDocRequest.Processed != wrapper.WMSAutoDocRequest.Processed)
                                {
                                    int index = WMSAutoDocsRequestWrappers.IndexOf(wrapper);
                                    WMSAutoDocsRequestWrappers.RemoveAt(index);
                                    WMSAutoDocsRequestWrappers.Insert(0, item);
                                }
                            }
                        }

                        // Fresh rows already shown are only removed from the local list. The rest
                        // are inserted at index 0 in query order, each pushing the earlier ones
                        // down, so the last new row read ends up first.
                        foreach (var wmsAutoDocRequest in wmsAutoDocRequests.ToList())
                        {
                            if (WMSAutoDocsRequestWrappers
                            .Select(x => x.WMSAutoDocRequest.Id).Contains(wmsAutoDocRequest.WMSAutoDocRequest.Id))
                            {
                                wmsAutoDocRequests.Remove(wmsAutoDocRequest);
                            }
                            else
                            {
                                WMSAutoDocsRequestWrappers.Insert(0, wmsAutoDocRequest);
                            }
                        }
                    }

                    WMSAutoDocsRequestsCount = WMSAutoDocsRequestWrappers.Count();
                }, CancellationToken.None).ConfigureAwait(true);

                // This is reset here on success, and in the catch below on failure.
                _currentCancellationToken = CancellationToken.None;

                // Age is computed from the clock and never raises a change on its own, so every
                // row is re-notified after each refresh. RaiseCanExecuteChanged makes the command
                // re-read CanPrint, which queries the database for Print rows.
                NotifyPropertyChanged(nameof(WMSAutoDocsRequestWrappers));
                PrintCommand.RaiseCanExecuteChanged();

                foreach (var item in WMSAutoDocsRequestWrappers)
                {
                    item.NotifyPropertyChanged(nameof(WMSAutoDocsRequestWrapper.Age));
                }
            }
            catch (Exception ex)
            {
                // Any failure clears the in-flight marker so the next call does not try to cancel,
                // and shows the exception message as an error notification with an empty title.
                _currentCancellationToken = CancellationToken.None;
                NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
            }
        }

        private bool CanPrint(WMSAutoDocsRequestWrapper wrapper)
        {
            return wrapper != null && wrapper.CanPrint;
        }

        /// <summary>
        /// For a Print row, looks for any request with the same TableRecordId and RequestType,
        /// which can be this row itself. If one exists and the id is not 0, it sends a print action
        /// for that TableRecordId and stops. Otherwise a generated row sends its own Id and any
        /// other row its TableRecordId. Every branch uses the session's deposit id rather than the
        /// constructor argument.
        /// </summary>
        private async Task Print(WMSAutoDocsRequestWrapper wrapper)
        {

            if (wrapper.WMSAutoDocRequest.ParsedRequestType == "Print")
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var tableRecordId = dbContext.WMSAutoDocRequests
                        .Where(x => x.TableRecordId == wrapper.WMSAutoDocRequest.TableRecordId &&
                                    x.RequestType == wrapper.WMSAutoDocRequest.RequestType)
                        .FirstOrDefault()?.TableRecordId ?? 0;

                    if (tableRecordId != 0)
                    {
                        await WMSAutoDocHelper.SendRequest(tableRecordId, WMSAutoDocHelper.WMSAutoDocsActionTypeEnum.PrintDocument, WMSSessionInfos.DepositId, 1).ConfigureAwait(true);
                        return;
                    }
                }
            }

            if (wrapper.IsGenerated)
            {
                await WMSAutoDocHelper.SendRequest(wrapper.WMSAutoDocRequest.Id, WMSAutoDocHelper.WMSAutoDocsActionTypeEnum.PrintDocument, WMSSessionInfos.DepositId, 1).ConfigureAwait(true);
            }
            else
            {
                await WMSAutoDocHelper.SendRequest(wrapper.WMSAutoDocRequest.TableRecordId, WMSAutoDocHelper.WMSAutoDocsActionTypeEnum.PrintDocument, WMSSessionInfos.DepositId, 1).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Raises changes for all five flags, because each setter clears the others without
        /// notifying.
        /// </summary>
        void _notifyFilters()
        {
            NotifyPropertyChanged(nameof(ViewAll));
            NotifyPropertyChanged(nameof(ViewErrors));
            NotifyPropertyChanged(nameof(ViewRequests));
            NotifyPropertyChanged(nameof(ViewGenerated));
            NotifyPropertyChanged(nameof(ViewPendings));
        }
    }

    /// <summary>
    /// Wraps one request row for display. Apart from DocumentNumber, every property is recomputed
    /// from WMSAutoDocRequest on each read.
    /// </summary>
    public class WMSAutoDocsRequestWrapper : BaseViewItem
    {
        private WMSAutoDocRequest _WMSAutoDocRequest;

        public WMSAutoDocRequest WMSAutoDocRequest
        {
            get { return _WMSAutoDocRequest; }
            set { _WMSAutoDocRequest = value; NotifyPropertyChanged(nameof(WMSAutoDocRequest)); }
        }

        public string TranslatedRequestType
        {
            get
            {
                // For a parsed type of "Print" the key is
                // "WMSAutoDocsRequest.RequestTypes.Print.Label". ResourceManager.GetString returns
                // null when no such key exists.
                if (WMSAutoDocRequest != null && !String.IsNullOrWhiteSpace(WMSAutoDocRequest.ParsedRequestType))
                {
                    return Properties.Resources.ResourceManager.GetString($"WMSAutoDocsRequest.RequestTypes.{WMSAutoDocRequest.ParsedRequestType}.Label");
                }

                // A blank parsed type is returned unchanged instead of being translated.
                return WMSAutoDocRequest.ParsedRequestType;
            }
        }

        public string Message
        {
            get
            {
                // Error text takes precedence over the pending text. The result is one of the
                // fields the refresh compares when deciding whether a row changed.
                if (!String.IsNullOrWhiteSpace(WMSAutoDocRequest.ErrorMessage))
                    return WMSAutoDocRequest.ErrorMessage;
                else if (WMSAutoDocRequest.Pending)
                    return Jalvovik.WMS.Properties.Resources.WMSAutoDocs_Status_Pending_Text;
                return String.Empty;
            }
        }

        /// <summary>
        /// ToLocalTime treats CreatedAt as UTC unless its Kind is already Local.
        /// </summary>
        public DateTime CreatedAtLocalTime => WMSAutoDocRequest.CreatedAt.ToLocalTime();

        public string Age
        {
            get
            {
                // For example, 45 seconds gives "(45s)". A 90-minute difference fails the minutes
                // test and gives "(1h)", and 30 hours gives "(1d)". Each value is truncated, not
                // rounded.
                var dateDiff = DateTime.Now - CreatedAtLocalTime;

                if (dateDiff.TotalSeconds < 60)
                    return $"({dateDiff.Seconds}s)";
                if (dateDiff.TotalMinutes < 60)
                    return $"({(int)dateDiff.TotalMinutes}m)";
                if (dateDiff.TotalHours < 24)
                    return $"({(int)dateDiff.TotalHours}h)";

                return $"({(int)dateDiff.TotalDays}d)";
            }
        }

        public bool IsError
        {
            get
            {
                // A row can be both an error and generated, for example when it is processed, not
                // pending and has an error message.
                return !String.IsNullOrWhiteSpace(WMSAutoDocRequest.ErrorMessage);
            }
        }

        public bool IsRequest
        {
            get
            {
                // True only for a row untouched by processing: no error, not pending, no
                // attachment and not processed.
                return String.IsNullOrWhiteSpace(WMSAutoDocRequest.ErrorMessage) && !WMSAutoDocRequest.Pending && String.IsNullOrWhiteSpace(WMSAutoDocRequest.AttachmentPath) && !WMSAutoDocRequest.Processed;
            }
        }

        public bool IsGenerated
        {
            get
            {
                // Generated means processed and no longer pending, with or without an attachment.
                return !WMSAutoDocRequest.Pending && WMSAutoDocRequest.Processed;
            }
        }

        private string _documentNumber;

        public string DocumentNumber
        {
            get
            {
                // The result is cached once it is non-blank. An empty result fails this test, so
                // it is queried again on every read.
                if (String.IsNullOrWhiteSpace(_documentNumber))
                {
                    new WMSExecutionStrategy(5, TimeSpan.FromSeconds(5)).Execute(() =>
                    {
                        // Reset at the start of each run of the lambda so that a repeated run does
                        // not append the text twice.
                        _documentNumber = string.Empty;

                        using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                        {
                            if (WMSAutoDocRequest.ParsedRequestType == "CreateOutbound" || WMSAutoDocRequest.ParsedRequestType == "CreateOutboundAndPrint")
                            {
                                var tripDocumentNumber = dbContext.Trips.Where(x => x.Id == WMSAutoDocRequest.TableRecordId).Select(x => x.DocumentNumber).FirstOrDefault();
                                // The label is appended even when no trip matches, and a non-blank
                                // result is then cached.
                                _documentNumber += $"{Jalvovik.WMS.Properties.Resources.WMS_PalletMovementReturn_DocumentInfos} {tripDocumentNumber}";
                            }

                            if (WMSAutoDocRequest.ParsedRequestType == "GenerateFile" || WMSAutoDocRequest.ParsedRequestType == "GenerateFileAndPrint")
                            {
                                var parentTransaction = dbContext.ProductTransactions
                                    .Where(x => x.Id == WMSAutoDocRequest.TableRecordId)
                                    .Select(x => new { x.DocumentNumber, TripDocumentNumber = x.Trip.DocumentNumber, x.TransactionType.Description }).FirstOrDefault();

                                // No transaction with that Id leaves the number empty.
                                if (parentTransaction != null)
                                    _documentNumber += $"{parentTransaction.Description}-{parentTransaction.DocumentNumber} ({parentTransaction.TripDocumentNumber})";
                            }

                            if (WMSAutoDocRequest.ParsedRequestType == "Print")
                            {
                                // A Print row's TableRecordId points to another request. That
                                // request's TableRecordId then leads to the product transaction.
                                var referredRequest = dbContext.WMSAutoDocRequests.Where(x => x.Id == WMSAutoDocRequest.TableRecordId).FirstOrDefault();
                                if (referredRequest != null)
                                {
                                    var parentTransaction = dbContext.ProductTransactions
                                   .Where(x => x.Id == referredRequest.TableRecordId)
                                   .Select(x => new { x.DocumentNumber, TripDocumentNumber = x.Trip.DocumentNumber, x.TransactionType.Description }).FirstOrDefault();

                                    if (parentTransaction != null)
                                        _documentNumber += $"{parentTransaction.Description}-{parentTransaction.DocumentNumber} ({parentTransaction.TripDocumentNumber})";
                                }
                            }
                        }
                    });
                }
                return _documentNumber;
            }
        }

        public bool CanPrint
        {
            get
            {
                if (WMSAutoDocRequest != null)
                {
                    // For a Print row that is not in the plain-request state, printability depends
                    // on the referred request having an attachment. That check is a database query
                    // made on every read.
                    if (WMSAutoDocRequest.ParsedRequestType == "Print" && !IsRequest)
                    {
                        return new WMSExecutionStrategy(5, TimeSpan.FromSeconds(5)).Execute(() =>
                        {
                            using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                            {
                                var referredRequest = dbContext.WMSAutoDocRequests.Where(x => x.Id == WMSAutoDocRequest.TableRecordId).FirstOrDefault();

                                return !string.IsNullOrWhiteSpace(referredRequest?.AttachmentPath ?? string.Empty);
                            }
                        });
                    }
                    else
                    {
                        // Any other row can print only when it is generated and has its own
                        // attachment path. A null request or a row that is not generated returns
                        // false.
                        if (IsGenerated)
                        {
                            return !String.IsNullOrWhiteSpace(WMSAutoDocRequest.AttachmentPath);
                        }
                    }
                }
                return false;
            }
        }

        public string UserPrinter
        {
            get
            {
                // Only Print rows with a non-blank Note show a printer line; every other case
                // returns null.
                if (WMSAutoDocRequest != null && !string.IsNullOrWhiteSpace(WMSAutoDocRequest.Note) && WMSAutoDocRequest.ParsedRequestType == "Print")
                {
                    return Jalvovik.WMS.Properties.Resources.WMSAutoDocs_UsedPrinter_Text + ": " + WMSAutoDocRequest.Note;
                }
                return null;
            }
        }

        public WMSAutoDocsRequestWrapper(WMSAutoDocRequest wmsAutoDocRequest)
        {
            // Goes through the property setter, so the construction also raises a change
            // notification.
            WMSAutoDocRequest = wmsAutoDocRequest;
        }
    }
}
