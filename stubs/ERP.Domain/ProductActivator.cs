// Stand-in for ERP.Domain: the product licence check. This stand-in ALWAYS REFUSES: there is no
// active licence, every activation code is answered Invalid and no licence data is ever given.
using System;
using System.IO;

namespace ERP.Domain
{
    public enum ProductActivationStatus
    {
        Invalid
    }

    public static class ProductActivator
    {
        /// <summary>Where the licence file would live: under the user's roaming AppData.</summary>
        public static string LicenseFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvovik", "ProductActivation", "Jalvovik.license");

        public static bool HasActiveLicense()
        {
            return false;
        }

        public static ProductActivationStatus ActivateLicense(string activationCode)
        {
            return ProductActivationStatus.Invalid;
        }

        public static T GetActiveLicenseData<T>(string key)
        {
            return default(T);
        }
    }
}
