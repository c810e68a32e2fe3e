/*
 * Holds one order's header fields, wraps each of its pallets in a MachinePalletItem for display,
 * and exposes a command that copies the string given as the command parameter to the Windows
 * clipboard. The pallet list is converted once in the constructor, so later changes to that list
 * do not appear in MachinePallets.
 */
using Jalvovik.WMS.Interfaces;
using ERP.Database;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace Jalvovik.WMS.ViewModel.Sections.FreshPallets
{
    public class MachineOrderItem : ERP.Database.Views.BaseViewItem
    {
        private DelegateCommand _copyToClipboardCommand;


        public ObservableCollection<MachinePalletItem> MachinePallets { get; set; }

        public string OrderNumber { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription1 { get; set; }

        public MachineOrderItem(string orderNumber, string customerCode, string customerName1, string productCode, string productDescription1, List<Pallet> pallets)
        {
            OrderNumber = orderNumber;
            CustomerCode = customerCode;
            CustomerName1 = customerName1;
            ProductCode = productCode;
            ProductDescription1 = productDescription1;
            // The pallets list must not be null, because Select on null throws; an empty list
            // gives an empty collection.
            MachinePallets = new ObservableCollection<MachinePalletItem>(pallets.Select(x => new MachinePalletItem(x)));
        }

        public DelegateCommand CopyToClipboardCommand
        {
            get
            {
                if (_copyToClipboardCommand == null)
                {
                    // The command is created on first read and then reused. The lambda casts its
                    // parameter to string, so a bound non-string value throws InvalidCastException
                    // when the command runs.
                    _copyToClipboardCommand = new DelegateCommand(param => CopyToClipboard((string)param));
                }

                return _copyToClipboardCommand;
            }
        }

        private void CopyToClipboard(string sscc)
        {
            // Keeps the data on the clipboard after the application exits, and retries up to 10
            // times, 100 ms apart, while the clipboard is busy.
            Clipboard.SetDataObject(sscc, true, 10, 100);
        }
    }
}
