/*
 * Wraps one scanned value on the buffer screen together with its status, trip flags and the
 * database object it was matched to. Each setter raises a change notification so bound views
 * refresh. The pallet properties have no fields of their own: they are computed on read from
 * RelatedObject, and the RelatedObject setter announces them together. The SetStatus extension
 * lets background code change the status through the main window's dispatcher.
 */
using System;
using System.Linq;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public class BufferReading : BaseViewModel
    {
        /// <summary>
        /// Every new reading starts in the ToRead status with no related object, so the pallet
        /// properties below return null or false until RelatedObject is set.
        /// </summary>
        public BufferReading(string value) : base(-1)
        {
            Value = value;
            ReadingStatus = ReadingStatus.ToRead;
        }

        public string _value;

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                NotifyPropertyChanged("Value");
            }
        }

        private ReadingStatus _readingStatus;
        public ReadingStatus ReadingStatus
        {
            get => _readingStatus;
            set
            {
                _readingStatus = value;
                NotifyPropertyChanged("ReadingStatus");
            }
        }

        public bool _hasScheduledTrips;
        public bool HasScheduledTrips
        {
            get => _hasScheduledTrips;
            set
            {
                _hasScheduledTrips = value;
                NotifyPropertyChanged("HasScheduledTrips");
            }
        }

        public string _scheduledTripDocumentNumber;
        public string ScheduledTripDocumentNumber
        {
            get => _scheduledTripDocumentNumber;
            set
            {
                _scheduledTripDocumentNumber = value;
                NotifyPropertyChanged("ScheduledTripDocumentNumber");
            }
        }

        private object _relatedObject;
        /// <summary>
        /// Setting this also raises notifications for the derived properties, because they are
        /// computed on read and bindings would otherwise keep their old values.
        /// </summary>
        public object RelatedObject
        {
            get => _relatedObject;
            set
            {
                _relatedObject = value;
                NotifyPropertyChanged("RelatedObject");
                NotifyPropertyChanged("OrderNumber");
                NotifyPropertyChanged("Sequence");
                NotifyPropertyChanged("Quantity");
                NotifyPropertyChanged("Sscc");
                NotifyPropertyChanged("FoundByExtRef");
            }
        }

        /// <summary>
        /// A value is produced only for a pallet while the session type is FinishedGood. The row
        /// number is shown one-based, so document 123 with RowNumber 0 reads "123.1". A missing
        /// order row leaves only the dot.
        /// </summary>
        public string OrderNumber
        {
            get
            {
                if (RelatedObject is ERP.Database.Pallet pallet && WMSSessionInfos.WMSType == WMSType.FinishedGood)
                    return $"{pallet.ProductionOrderRow?.Order?.DocumentNumber}.{pallet.ProductionOrderRow?.RowNumber + 1}";

                return null;
            }
        }

        public int? Sequence
        {
            get
            {
                if (RelatedObject is ERP.Database.Pallet pallet && WMSSessionInfos.WMSType == WMSType.FinishedGood)
                    return pallet.Sequence;

                return null;
            }
        }

        public decimal? Quantity
        {
            get
            {
                if (RelatedObject is ERP.Database.Pallet pallet && WMSSessionInfos.WMSType == WMSType.FinishedGood)
                    return pallet.Quantity;

                return null;
            }
        }

        public string Sscc
        {
            get
            {
                if (RelatedObject is ERP.Database.Pallet pallet)
                    return pallet.Sscc;

                return default;
            }
        }

        /// <summary>
        /// True when the pallet has no location entry that is not deleted. Anything that is not a
        /// pallet gives false.
        /// </summary>
        public bool HasJustBeenProduced
        {
            get
            {
                if (RelatedObject is ERP.Database.Pallet pallet)
                    return pallet.PalletLocations.Any(x => !x.IsDeleted) == false;

                return default;
            }
        }

        /// <summary>
        /// True only when the matched pallet has an SSCC that differs from the scanned text.
        /// Scanning another code that led to a pallet gives true, while scanning that pallet's SSCC
        /// itself gives false.
        /// </summary>
        public bool FoundByExtRef => !string.IsNullOrWhiteSpace(Sscc) && Sscc != Value;
    }

    public static class BufferReadingExtensions
    {
        /// <summary>
        /// Invoke is synchronous, so the caller waits until the UI thread has applied the status
        /// and raised its notification. A main window must exist for this to work.
        /// </summary>
        public static void SetStatus(this BufferReading bufferReading, ReadingStatus readingStatus)
        {
            System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                bufferReading.ReadingStatus = readingStatus;
            });
        }
    }
}
