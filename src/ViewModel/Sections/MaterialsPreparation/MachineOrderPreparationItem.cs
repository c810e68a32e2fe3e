/*
 * Groups one production order's materials for a machine's preparation list, along with the order's
 * customer, product and start time. The constructor copies the given list into a new observable
 * collection, so later adds and removes on Materials raise collection-change notifications while
 * the caller's list stays untouched. IsLate is derived from StartTime each time it is read.
 */
using ERP.Database.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Jalvovik.WMS.ViewModel.Sections.MaterialsPreparation
{
    public class MachineOrderPreparationItem:BaseViewItem
    {
        #region Public Fields

        public ObservableCollection<WMS_MaterialPreparationItem> Materials { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription1 { get; set; }
        public DateTime StartTime { get; set; }
        public bool IsLate
        {
            get
            {
                // True from 20 minutes before StartTime onward: with StartTime 10:00 the order
                // counts as late from 9:40. The value is recomputed on each read and raises no
                // notification of its own, so any refresh must come from outside.
                return DateTime.Now >= StartTime.AddMinutes(-20);
            }
        }
        

        #endregion Public Fields

        #region Public Constructors

        public MachineOrderPreparationItem(string orderNumber, string customerCode, string customerName1, string productCode, string productDescription1, DateTime startTime, List<WMS_MaterialPreparationItem> materials)
        {
            OrderNumber = orderNumber;
            CustomerCode = customerCode;
            CustomerName1 = customerName1;
            ProductCode = productCode;
            ProductDescription1 = productDescription1;
            StartTime = startTime;
            // A null list throws here, because the ObservableCollection constructor rejects null.
            Materials = new ObservableCollection<WMS_MaterialPreparationItem>(materials);
        }

        #endregion Public Constructors
    }
}
