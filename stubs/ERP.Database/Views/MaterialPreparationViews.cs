// Stand-in for ERP.Database (Views): materials to prepare for the orders scheduled on a machine.
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database.Views
{
    [Table("WMS_MaterialsPreparation")]
    public class WMS_MaterialPreparationItem : BaseViewItem
    {
        private bool _isPrepared;

        [Key]
        public int Id { get; set; }
        public int MachineId { get; set; }
        public int ReservationRowId { get; set; }
        public int? ProductionOrderRowId { get; set; }
        public string OrderFullName { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string ProductCode { get; set; }
        public string Description1 { get; set; }
        public string ProductType { get; set; }
        public DateTime StartTime { get; set; }

        /// <summary>
        /// A change made after loading is handed to OnIsPreparedChanged and kept only if it returns true.
        /// </summary>
        public bool IsPrepared
        {
            get { return _isPrepared; }
            set
            {
                if (OnIsPreparedChanged != null && _isPrepared != value && !OnIsPreparedChanged(ReservationRowId, value))
                {
                    return;
                }
                _isPrepared = value;
                NotifyPropertyChanged(nameof(IsPrepared));
            }
        }

        [NotMapped]
        public Func<int, bool, bool> OnIsPreparedChanged { get; set; }
    }
}
