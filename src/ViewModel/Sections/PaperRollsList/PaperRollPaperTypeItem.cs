/*
 * Groups height items under one paper type code and counts certified and uncertified pallets
 * across all of its heights.
 */
using ERP.Database.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Jalvovik.WMS.ViewModel.Sections.PaperRollsList
{
    public class PaperRollPaperTypeItem : BaseViewItem
    {
        public string PaperTypeCode { get; set; }
        public ObservableCollection<PaperRollHeightItem> Heights { get; set; }

        public string TotalCertificationPaperRollsString
        {
            // Flattens every height's pallets before counting, so heights with 2 and 3 certified
            // pallets give "x 5".
            get => $"x {Heights.SelectMany(x => x.Pallets).Where(x => x.Pallet.CertificationId.HasValue).Count()}";
        }
        public string TotalNoCertificationPaperRollsString
        {
            get => $"x {Heights.SelectMany(x => x.Pallets).Where(x => !x.Pallet.CertificationId.HasValue).Count()}";
        }


        public PaperRollPaperTypeItem(string paperTypeCode, List<PaperRollHeightItem> heights)
        {
            PaperTypeCode = paperTypeCode;
            Heights = new ObservableCollection<PaperRollHeightItem>(heights);
        }
    }
}
