// Stand-in for Infralution.Localization.Wpf: CultureManager sets the UI culture (and optionally the formatting culture) of the current thread and of new threads.
using System;
using System.Globalization;
using System.Threading;

namespace Infralution.Localization.Wpf
{
    public static class CultureManager
    {
        private static CultureInfo _uiCulture;

        /// <summary>
        /// When true, setting UICulture also sets the thread's CurrentCulture (formatting of numbers and dates).
        /// </summary>
        public static bool SynchronizeThreadCulture { get; set; }

        public static CultureInfo UICulture
        {
            get
            {
                return _uiCulture ?? Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                _uiCulture = value;
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;

                if (SynchronizeThreadCulture)
                {
                    // A neutral culture (e.g. "it") carries no formatting data, so its specific culture is used.
                    var culture = value.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(value.Name) : value;
                    Thread.CurrentThread.CurrentCulture = culture;
                    CultureInfo.DefaultThreadCurrentCulture = culture;
                }
            }
        }
    }
}
