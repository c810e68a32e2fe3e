/*
 * Groups the pallets of one paper roll height into display strings. Pallets are split by whether
 * their Pallet has a CertificationId. The count strings give a plain total, and the by-location
 * strings give one entry per deposit location code. Every getter recomputes its value from Pallets
 * on each read.
 */
using ERP.Database.Views;
using Meziantou.Framework.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Jalvovik.WMS.ViewModel.Sections.PaperRollsList
{
    public class PaperRollHeightItem : BaseViewItem
    {
        public decimal Height { get; set; }
        public ObservableCollection<PaperRollPalletItem> Pallets { get; set; }

        public string TotalCertificationPaperRollsString
        {
            // Counts pallets that have a CertificationId and prefixes the count with "x ", so 4
            // such pallets give "x 4".
            get => $"x {Pallets.Where(x => x.Pallet.CertificationId.HasValue).Count()}";
        }
        public string TotalNoCertificationPaperRollsString
        {
            get => $"x {Pallets.Where(x => !x.Pallet.CertificationId.HasValue).Count()}";
        }

        public string TotalCertificationPaperRollsByLocationString
        {
            get
            {
                var total = string.Empty;

                // With no pallets, the loop is skipped and an empty string is returned.
                if (Pallets.Any())
                    foreach (var group in Pallets.Where(x => x.Pallet.CertificationId.HasValue).GroupBy(x => x.DepositLocationCode).ToList())
                    {
                        // The length is checked before each append, so the text can pass 60
                        // characters by one entry before it is cut, its trailing spaces trimmed
                        // and "...." added.
                        if (total.Length > 60)
                        {
                            total = total.TrimEnd(' ') + "....";
                            break;
                        }

                        // Each entry is the location code, " x ", the count and three spaces, for
                        // example "A1 x 3   ".
                        total += group.Key + " x " + group.Count().ToString() + "".PadLeft(3, ' ');
                    }

                return total;
            }
        }
        public string TotalNoCertificationPaperRollsByLocationString
        {
            get
            {
                var total = string.Empty;

                if (Pallets.Any())
                    foreach (var group in Pallets.Where(x => !x.Pallet.CertificationId.HasValue).GroupBy(x => x.DepositLocationCode).ToList())
                    {
                        if (total.Length > 60)
                        {
                            total = total.TrimEnd(' ') + "....";
                            break;
                        }

                        total += group.Key + " x " + group.Count().ToString() + "".PadLeft(3, ' ');
                    }

                return total;
            }
        }



        public PaperRollHeightItem(decimal height, List<PaperRollPalletItem> pallets)
        {
            Height = height;
            // Copies the list's elements, so later changes to the passed list do not reach
            // Pallets.
            Pallets = new ObservableCollection<PaperRollPalletItem>(pallets);
        }
    }
}
