// Stand-in for ERP.Domain: ClickOnce update check, program version and the remote assets paths.
using System;
using System.ComponentModel;
using System.Configuration;
using System.Deployment.Application;
using System.Reflection;

namespace ERP.Domain
{
    public delegate void UpdateEventHandler(ApplicationDeployment applicationDeployment, UpdateCheckInfo updateCheckInfo);

    public delegate void UpdateErrorEventHandler(Exception exception, HandledEventArgs args);

    public static class ApplicationUpdatesManager
    {
        /// <summary>ClickOnce data directory when network-deployed, else the program directory.</summary>
        public static string DataDirectory => ApplicationDeployment.IsNetworkDeployed
            ? ApplicationDeployment.CurrentDeployment.DataDirectory
            : AppDomain.CurrentDomain.BaseDirectory;

        public static string CurrentVersionCode => (ApplicationDeployment.IsNetworkDeployed
            ? ApplicationDeployment.CurrentDeployment.CurrentVersion
            : (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version).ToString();

        /// <summary>
        /// A program that is not network-deployed has nothing to update: the completed handler is
        /// called with nulls. Otherwise the deployment is checked and, when an update is there, the
        /// will-be-installed handler runs, the update is installed and the dialog handler is told
        /// that a restart notice may be shown. Errors go to the error handler; unhandled ones are
        /// thrown again.
        /// </summary>
        public static void StartUpdateProcess(UpdateEventHandler WillBeInstalledEventHandler, UpdateEventHandler WillShowtDialogEventHandler, UpdateEventHandler CompletedEventHandler, UpdateErrorEventHandler ErrorEventHandler)
        {
            if (!ApplicationDeployment.IsNetworkDeployed)
            {
                CompletedEventHandler?.Invoke(null, null);
                return;
            }
            try
            {
                var deployment = ApplicationDeployment.CurrentDeployment;
                var info = deployment.CheckForDetailedUpdate(false);
                if (info.UpdateAvailable)
                {
                    WillBeInstalledEventHandler?.Invoke(deployment, info);
                    deployment.Update();
                    WillShowtDialogEventHandler?.Invoke(deployment, info);
                }
                CompletedEventHandler?.Invoke(deployment, info);
            }
            catch (Exception ex)
            {
                var args = new HandledEventArgs(false);
                ErrorEventHandler?.Invoke(ex, args);
                if (!args.Handled)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>Kinds of remote assets; the name is also the local subfolder they are copied to.</summary>
    public enum AssetType
    {
        Utility
    }

    /// <summary>Folders the program copies its configuration files and utilities from (appSettings "WMSConfigsPath", "WMSUtilitiesPath").</summary>
    public static class DynaAssetsManager
    {
        public static string GetWMSConfigsPath()
        {
            return GetPath("WMSConfigsPath");
        }

        public static string GetWMSUtilitiesPath()
        {
            return GetPath("WMSUtilitiesPath");
        }

        private static string GetPath(string key)
        {
            var path = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ConfigurationErrorsException($"The appSettings key '{key}' is not set.");
            }
            return Environment.ExpandEnvironmentVariables(path);
        }
    }
}
