/*
 * Starts the WMS desktop application. It shows a splash window, then on a thread-pool task makes
 * sure a product license is active, copies configuration and utility files from remote asset
 * folders next to the executable, and fills the shared ConnectionStringsManager. Back on the UI
 * thread it applies the culture, shows MainWindow and closes the splash. Closing that splash
 * starts a 5-second timer that repeatedly calls ApplicationUpdatesManager.StartUpdateProcess. The
 * update handlers carry the license files into the current activation folder and show a second
 * splash until the update completes or fails. Both phases share the _splash field.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Markup;

using Microsoft.VisualBasic;

using ZetaLongPaths;

using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModel;

using ERP.Domain;
using ERP.Domain.Utilities;

using Infralution.Localization.Wpf;
using static ERP.Domain.DatabaseContextManager;
using ERP.Database;
using System.Collections.Generic;
using ERP.Database.Authentication;

namespace Jalvovik.WMS
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
        }

        /// <summary>
        /// Null until the startup splash closes and _startUpdatesMonitoring creates it; the update
        /// handlers assume it already exists.
        /// </summary>
        private Timer _updatesMonitoringTimer;

        /// <summary>
        /// Refers to the startup splash at first. _onUpdateWillInstall replaces it, so later
        /// Dispatcher and Close calls act on whichever splash is current.
        /// </summary>
        private Splash _splash = new Splash();

        public static bool IsManualRead { get; set; }

        /// <summary>
        /// Main
        /// </summary>
        /// <param name="e"></param>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Subscribed before Show, so the Close at the end of startup is what starts update
            // monitoring.
            _splash.Closed += onSplashClosed;
            _splash.Dispatcher.Invoke(() => {
                return _splash.Description.Text = "Starting Jalvovik..";
            });
            _splash.Show();

            // The activation prompt, the file copying and the connection setup run on a
            // thread-pool thread, so the InputBox and MessageBox calls in
            // _requireProductActivation are made from that thread, not the UI thread.
            await Task.Run(() =>
            {
                Process.GetCurrentProcess().KillSiblings();

                #region Product License Activation

                _requireProductActivation();

                #endregion

                // Folder of the running assembly; both copy steps write into it or below it.
                string _executableDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                #region Preparing env configs

                // The configuration for .exe is called configuration file and has the same name as the exe eg. application.exe.config.
                // The configuration file for the DLL will have to be named application.dll.config. You can access the configuration settings 

                _copyConfigs(_executableDirectory);

                _copyUtilities(_executableDirectory);

                // Must follow _copyConfigs, which refreshes the connectionStrings section this
                // method enumerates; otherwise the values cached before the copy would be used.
                InitConnectionsStrings();

                #endregion

            }).ConfigureAwait(true); // Using .ConfigureAwait(true) here ensures the continuation is called on the captured context (typically the main thread).

            // WPF allows OverrideMetadata only once per type, so running this again in the same
            // AppDomain would throw. It sets the default XAML language of every FrameworkElement,
            // which formats bound values.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage("it-IT")));

            CultureManager.SynchronizeThreadCulture = true;

            // Reads the "Culture" setting from the configuration copied and refreshed earlier; if
            // the key is missing, CultureInfo receives null and throws.
            CultureManager.UICulture = new CultureInfo(ConfigurationManager.AppSettings["Culture"]) { };

            var mainWindow = new MainWindow();

            MainWindow = mainWindow;

            mainWindow.Show();

            // Closing here raises onSplashClosed, so update polling begins only after the main
            // window is visible.
            _splash.Close();
        }

        /// <summary>
        /// Returns at once when a license is already active. Otherwise it keeps asking for a code
        /// until ActivateLicense returns something other than Invalid, and any such status ends the
        /// loop.
        /// </summary>
        private void _requireProductActivation()
        {
            if (ProductActivator.HasActiveLicense())
            {
                return;
            }

            while (ProductActivator.ActivateLicense(Interaction.InputBox("Inserisci il codice licenza", "Attivazione prodotto", string.Empty)) == ProductActivationStatus.Invalid)
            {
                MessageBox.Show("Attivazione fallita");
            }

            MessageBox.Show("Attivato con successo!");
        }

        /// <summary>
        /// Copies every top-level file from the remote configs folder into the executable folder,
        /// overwriting unconditionally. The two RefreshSection calls then make the next
        /// ConfigurationManager reads load the new contents from disk instead of the cached ones.
        /// </summary>
        private void _copyConfigs(string path)
        {
            var currentExecutableDirectoryInfo = new ZlpDirectoryInfo(path);

            var remoteAssetsDirectory = new ZlpDirectoryInfo(DynaAssetsManager.GetWMSConfigsPath());

            var remoteAssetsFiles = remoteAssetsDirectory.GetFiles(System.IO.SearchOption.TopDirectoryOnly).ToList();

            foreach (var assetFile in remoteAssetsFiles)
            {
                assetFile.CopyTo(System.IO.Path.Combine(currentExecutableDirectoryInfo.FullName, assetFile.Name), true);
            }

            ConfigurationManager.RefreshSection("appSettings");

            ConfigurationManager.RefreshSection("connectionStrings");
        }

        /// <summary>
        /// Utilities go into a subfolder named after AssetType.Utility. A file is copied only when
        /// it is missing locally or the remote copy was written later than the local one; equal
        /// timestamps leave the local file alone.
        /// </summary>
        private void _copyUtilities(string path)
        {
            var currentExecutableDirectoryInfo = new ZlpDirectoryInfo(path);

            var remoteAssetsDirectory = new ZlpDirectoryInfo(DynaAssetsManager.GetWMSUtilitiesPath());

            var remoteAssetsFiles = remoteAssetsDirectory.GetFiles(System.IO.SearchOption.TopDirectoryOnly).ToList();

            string localAssetsPath = System.IO.Path.Combine(currentExecutableDirectoryInfo.FullName, AssetType.Utility.ToString());

            // CreateDirectory does nothing if the folder already exists, so repeated starts are
            // harmless.
            System.IO.Directory.CreateDirectory(localAssetsPath);

            foreach (var remoteAssetFile in remoteAssetsFiles)
            {
                var localAssetFile = new ZlpFileInfo(System.IO.Path.Combine(localAssetsPath, remoteAssetFile.Name));

                if (localAssetFile.Exists)
                {
                    if (remoteAssetFile.LastWriteTime > localAssetFile.LastWriteTime)
                    {
                        remoteAssetFile.CopyTo(System.IO.Path.Combine(localAssetsPath, remoteAssetFile.Name), true);
                    }
                }
                else
                {
                    remoteAssetFile.CopyTo(System.IO.Path.Combine(localAssetsPath, remoteAssetFile.Name), true);
                }
            }
        }

        /// <summary>
        /// On Splash Screen Closed Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onSplashClosed(object sender, EventArgs e)
        {
            // Detaching first makes the handler run once, so only one monitoring timer is ever
            // started from here.
            _splash.Closed -= onSplashClosed;

            _startUpdatesMonitoring(5000);
        }

        /// <summary>
        /// Only detaches itself from the update splash; it starts nothing.
        /// </summary>
        private void onSplashUpdateClosed(object sender, EventArgs e)
        {
            _splash.Closed -= onSplashUpdateClosed;
        }

        #region Updates Monitoring

        /// <summary>
        /// Start the update monitoring
        /// </summary>
        /// <param name="interval">Interval in milliseconds</param>
        private void _startUpdatesMonitoring(int interval)
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads, which is why the update
            // handlers marshal UI work through Dispatcher.Invoke.
            _updatesMonitoringTimer = new Timer(interval);
            _updatesMonitoringTimer.Elapsed += _onUpdatesMonitoringElapsed;
            _updatesMonitoringTimer.Start();

        }

        /// <summary>
        /// On Updates Monitoring Timer Elapsed Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void _onUpdatesMonitoringElapsed(object sender, ElapsedEventArgs eventArgs)
        {
            // Stopped while StartUpdateProcess is called so a new tick cannot start a second
            // update process during that call; it is restarted as soon as the call returns.
            _updatesMonitoringTimer.Stop();

            ApplicationUpdatesManager.StartUpdateProcess(
                WillBeInstalledEventHandler: _onUpdateWillInstall,
                WillShowtDialogEventHandler: null,
                CompletedEventHandler: _onUpdateCompleted,
                ErrorEventHandler: _onUpdateError);

            _updatesMonitoringTimer.Start();
        }

        /// <summary>
        /// Update Will Install Event
        /// </summary>
        /// <param name="applicationDeployment"></param>
        /// <param name="updateCheckInfo"></param>
        private void _onUpdateWillInstall(System.Deployment.Application.ApplicationDeployment applicationDeployment, System.Deployment.Application.UpdateCheckInfo updateCheckInfo)
        {
            // Source of the license carry-over: "Jalvovik.license" and "Jalvovik.json" under the
            // updater's data directory.
            var activationPath = new ZlpDirectoryInfo(System.IO.Path.Combine(ApplicationUpdatesManager.DataDirectory, "ProductActivation"));

            ZlpFileInfo licenseFile = new ZlpFileInfo(System.IO.Path.Combine(activationPath.FullName, "Jalvovik.license"));
            ZlpFileInfo jsonFile = new ZlpFileInfo(System.IO.Path.Combine(activationPath.FullName, "Jalvovik.json"));

            // Copies only when both files exist, overwriting any copies already in the target
            // folder.
            if (jsonFile.Exists && licenseFile.Exists)
            {
                // Target folder is the directory of ProductActivator.LicenseFilePath; it is
                // created first if missing.
                var newActivationPath = new ZlpDirectoryInfo(new ZlpFileInfo(ProductActivator.LicenseFilePath).DirectoryName);

                System.Windows.MessageBox.Show(newActivationPath.FullName);

                System.IO.Directory.CreateDirectory(newActivationPath.FullName);

                licenseFile.CopyTo(System.IO.Path.Combine(newActivationPath.FullName, licenseFile.Name), true);
                jsonFile.CopyTo(System.IO.Path.Combine(newActivationPath.FullName, jsonFile.Name), true);
            }

            // The window is created, and its Closed event joined, through the application
            // dispatcher so that it belongs to the UI thread. The Invoke calls below then run there.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Overwrites the shared field, so the startup splash reference is dropped from
                // here on.
                _splash = new Splash();
                _splash.Closed += onSplashUpdateClosed;
            }));

            // Uses the new splash's own dispatcher, which belongs to the UI thread it was created
            // on.
            _splash.Dispatcher.Invoke(() =>
                    _splash.Description.Text = "Updating Jalvovik..");
            _splash.Dispatcher.Invoke(() =>
            {
                _splash.Show();
            });
        }

        /// <summary>
        /// Update Completed Event
        /// </summary>
        /// <param name="applicationDeployment"></param>
        /// <param name="updateCheckInfo"></param>
        private void _onUpdateCompleted(System.Deployment.Application.ApplicationDeployment applicationDeployment, System.Deployment.Application.UpdateCheckInfo updateCheckInfo)
        {
            _onUpdateProcessEnded();
        }

        /// <summary>
        /// On Update Error Event Handler
        /// </summary>
        /// <param name="args"></param>
        private void _onUpdateError(Exception ex, System.ComponentModel.HandledEventArgs args)
        {
            // Marks the error as handled for ApplicationUpdatesManager.
            args.Handled = true;

            _onUpdateProcessEnded();

            _updatesMonitoringTimer.Start();
        }
        /// <summary>
        /// Closes whichever splash _splash references at that moment; for the update splash this
        /// also fires onSplashUpdateClosed.
        /// </summary>
        private void _onUpdateProcessEnded() 
        {
            _splash.Dispatcher.Invoke(() =>
            {
               _splash.Close();
            });
        }

        #endregion

        /// <summary>
        /// Rebuilds ConnectionStringsManager from scratch with every configured connection string.
        /// Dictionary.Add throws if two entries share a name. The main and views connections are
        /// chosen by name.
        /// </summary>
        public static void InitConnectionsStrings()
        {
            ConnectionStringsManager.ConnectionStrings = new Dictionary<string, string>();

            foreach (ConnectionStringSettings item in ConfigurationManager.ConnectionStrings)
            {
                ConnectionStringsManager.ConnectionStrings.Add(item.Name, item.ConnectionString);
            }

            ConnectionStringsManager.SelectedConnectionString = "ErpDatabaseContainer";
            ConnectionStringsManager.SelectedViewsConnectionString = "ViewsDbContext";

            using (var authenticationDbContext = new AuthenticationDatabaseContainer())
            {
                var catalogName = DatabaseContextManager.GetCurrentDbName();

                // Matches the current catalog name against the authentication database records.
                // When none matches, SelectedDynaSearchsConnectionString and SelectedDatabase keep
                // whatever values they had before.
                var database = authenticationDbContext.Databases.Where(x => x.CatalogName == catalogName).FirstOrDefault();

                if (database != null)
                {
                    ConnectionStringsManager.SelectedDynaSearchsConnectionString = DatabaseContextManager.BuildConnectionString(database, "DynaSearchs");

                    ConnectionStringsManager.SelectedDatabase = database;
                }
            }
        }
    }
}
