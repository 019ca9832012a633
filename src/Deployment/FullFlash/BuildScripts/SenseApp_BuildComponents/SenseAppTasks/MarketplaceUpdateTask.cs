/*
 * Decides whether to show the user an "update available" toast by checking an update manifest XML
 * that ships in the app package. Each Service element becomes a ServiceUpdate record. Each record
 * is checked against the service's installed version, read from the registry, and against OS and
 * AK limits reported by ServiceUpdaterUtils. Run sets up ETW logging and awaits the file-loading
 * CheckServiceUpdates. That method hands the loaded XDocument to the overload of the same name,
 * which calls ParseServiceUpdates first. Any failure while loading, parsing or reading a registry
 * version is swallowed and treated as no update, and one qualifying service is enough for a single
 * toast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using MarketplaceUpdate;
using ToastHelper;
using Windows.Storage;
using System.Threading;
using System.Threading.Tasks;

namespace SenseSettingsBackgroundTask
{
    /// <summary>
    /// Each run is stateless: everything it needs comes from the constants, the packaged manifest,
    /// the registry and the OS query.
    /// </summary>
    public sealed class MarketplaceUpdateTask : IBackgroundTask
    {
        // Updates XML file name
        private const string MARKETPLACE_UPDATES_FILE_NAME = "MarketplaceUpdates.xml";

        // XML tags
        private const string TAG_MARKETPLACEUPDATES = "MarketplaceUpdates";
        /// <summary>
        /// Matched through Descendants, so Service elements are found at any nesting depth under
        /// the root, in document order.
        /// </summary>
        private const string TAG_SERVICE = "Service";

        // XML tag attributes
        private const string ATTRIBUTE_PATH = "Path";
        /// <summary>
        /// Compared case-insensitively with VALUE_TRUE; any other text, or no attribute at all,
        /// means false.
        /// </summary>
        private const string ATTRIBUTE_SHOW_UPDATE_TOAST = "ShowUpdateToast";
        private const string VALUE_TRUE = "true";
        private const string ATTRIBUTE_NAME = "Name";
        private const string ATTRIBUTE_GROUP = "Group";
        private const string ATTRIBUTE_VERSION = "Version";
        /// <summary>
        /// Used as the installed version when the service's registry key has no Version value.
        /// </summary>
        private const string ATTRIBUTE_DEFAULT_VERSION = "DefaultVersion";
        /// <summary>
        /// For MinAK and MaxAK, 0 or an absent attribute means no limit.
        /// </summary>
        private const string ATTRIBUTE_MINAK = "MinAK";
        private const string ATTRIBUTE_MINVERSION = "MinVersion";
        private const string ATTRIBUTE_MAXVERSION = "MaxVersion";
        private const string ATTRIBUTE_MAXAK = "MaxAK";
        private const string ATTRIBUTE_MINOS = "MinOS";
        private const string ATTRIBUTE_MAXOS = "MaxOS";
        /// <summary>
        /// Only written to the log in the shown checks; it does not change the outcome.
        /// </summary>
        private const string ATTRIBUTE_NEW_GROUP = "NewGroup";
        private const string ATTRIBUTE_IS_BETA = "IsBeta";

        // Directory path to store data  
        private const string OEM_DIRECTORY_PATH = @"C:\Data\SharedData\OEM\Public\";

        // Service host registry keys
        private const string SERVICE_HOST_PLUGINS_PATH = @"Software\OEM\Nokia\NokiaSvcHost\Plugins\";
        /// <summary>
        /// A non-blank value here is what marks the service as installed on the device.
        /// </summary>
        private const string REGISTRY_VALUE_PLUGIN_PATH = "Path";
        /// <summary>
        /// A blank value here falls back to the entry's DefaultVersion.
        /// </summary>
        private const string REGISTRY_VALUE_PLUGIN_VERSION = "Version";

        //Directory path to store Updates
        private const string UPDATES_DIRECTORY = "Updates";

        /*
		* Run method for MarketplaceUpdateTask component. Based on the trigger received from background task framework, 
		* appropriate actions are picked up.
		* */
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            // A pending or active async operation doesn't prevent the task from completing. 
            // To ensure this task completes, get a deferral object.
            var deferral = taskInstance.GetDeferral();
            var cts = new CancellationTokenSource();

            // Associate a cancellation handler with the background task.
            taskInstance.Canceled += ((sender, reason) => cts.Cancel());

            // Must run before any LogInfo, LogWarning or LogError call, because those helpers go
            // through EtwLogHelper.Instance().
            EtwLogHelper.Initialize("Microsoft.Lumia.ASW.Sense.App");
            try
            {
                // The parameterless CheckServiceUpdates catches its own exceptions and returns
                // false, so the toast needs a manifest that loaded and parsed and at least one
                // service that passed every check.
                if (await CheckServiceUpdates())
                {
                    // The one-entry dictionary with "ToastLaunch" set to "1" goes to SendToast
                    // together with the update-available text.
                    var dictionary = new Dictionary<string, string>();
                    dictionary.Add("ToastLaunch", "1");
                    ToastUtils.SendToast(dictionary, ToastUtils.GetUpdateAvailableToastText(), "");
                }
            }
            catch(TaskCanceledException )
            {
                
            }
        // Completing the deferral tells the system the task has finished. The awaited manifest
        // check has already returned by this point.
        deferral.Complete();

        }

        /* CheckServiceUpdates()
        *  Read the updates file shipped with the package and check for new entries that might effect us
        */
        private async Task<bool> CheckServiceUpdates()
        {
            try
            {
                // The relative path resolves to Updates\MarketplaceUpdates.xml inside the
                // package's install folder. A missing file throws, is caught below and gives
                // false.
                StorageFile confFile = await Package.Current.InstalledLocation.GetFileAsync(UPDATES_DIRECTORY + '\\' + MARKETPLACE_UPDATES_FILE_NAME);
                using (System.IO.Stream stream = await confFile.OpenStreamForReadAsync())
                {
                    XDocument confDoc = XDocument.Load(stream);
                    // Parsing and all checks run synchronously while the stream is still open. Any
                    // exception they throw, including a bad attribute in a single entry, reaches
                    // the catch below.
                    return CheckServiceUpdates(confDoc);
                }
            }
            catch (Exception)
            {
            }

            // Reached only when loading, parsing or checking threw.
            return false;
        }

        /* class ServiceUpdate is a helper for parsing the XML with services to be tested
         * It is instancied once per each service read from XML
        */ 
        private class ServiceUpdate  
        {
            /// <summary>
            /// The version the manifest offers. It must be strictly greater than the installed
            /// version to count as an update.
            /// </summary>
            public System.Version ServiceVersion { get; set; }
            public String ServiceName { get; set; }
            public String GroupName { get; set; }
            public String NewGroupName { get; set; }
            public System.Version DefaultVersion { get; set; }
            public System.Version MinOs { get; set; }
            public System.Version MaxOs { get; set; }
            public System.Version MinVersion { get; set; }
            public System.Version MaxVersion { get; set; }
            public System.Int32 MinAk { get; set; }
            public System.Int32 MaxAk { get; set; }
            public Boolean ShowUpdateToast { get; set; }
            public Boolean IsBeta { get; set; }
            /// <summary>
            /// Constructor defaults stand in for omitted attributes, so every later check can read
            /// each property without null tests.
            /// </summary>
            public ServiceUpdate()
            {
                IsBeta= false;
                // Stays null when NewGroup is absent, which keeps the group-change log line from
                // being written.
                NewGroupName = null;
                ServiceName = "";
                GroupName = "";  
                MinOs = new System.Version(0,0,0,0);
                MaxOs = new System.Version(0,0,0,0);
                // For AK limits, 0 is the "no limit" value.
                MinAk = 0;
                MaxAk = 0;
                MinVersion = new System.Version(0,0,0,0);
                MaxVersion = new System.Version(0,0,0,0);           
                DefaultVersion = new System.Version(1,0,0,0);
                ServiceVersion = new System.Version(0,0,0,0);
                ShowUpdateToast=false;
            }
        }

        /* ParseServiceUpdates()
         * Parses the XML document (from CheckServiceUpdates())
         * Returns a list of ServiceUpdate entries
         */
        private static IList<ServiceUpdate> ParseServiceUpdates(XDocument confXml)
        {
            LogInfo("ParseAvailableServiceUpdates: enter");
            // XName.ToString includes any namespace in braces, so a root such as
            // {urn:x}MarketplaceUpdates fails this exact comparison and aborts parsing.
            if (!(confXml.Root.Name).ToString().Equals(TAG_MARKETPLACEUPDATES))
            {
                LogError("ParseAvailableServiceUpdates: Invalid root element name");
                throw new Exception("Invalid root element name");
            }

            var updateList = new List<ServiceUpdate>();

            /* Read each 'Service' entry . And Write to a list (ServiceUpdate) for parsing/testing later
            */ 
            foreach (var service in confXml.Descendants(TAG_SERVICE))
            {
                // A fresh record for each element means an attribute left off one entry never
                // inherits a value from a previous entry.
                ServiceUpdate service_update = new ServiceUpdate();
                // Version, ShowUpdateToast and IsBeta are kept as text first. A missing Version
                // can then be reported as a missing attribute before any parse, and the flags can
                // be compared as text.
                String serviceVersionString = "";
                String showUpdateToastString = "";
                String betaString = "";
                // System.Version and Int32.Parse throw on malformed text, so MinAK="abc", or
                // MinOS="10" (fewer than two parts), lands in the catch. That aborts the whole
                // manifest, not just this entry.
                try
                {
                    if (service.Attribute(ATTRIBUTE_NAME) != null)
                    {
                        service_update.ServiceName = service.Attribute(ATTRIBUTE_NAME).Value;
                    }
                    if (service.Attribute(ATTRIBUTE_GROUP) != null)
                    {
                        service_update.GroupName = service.Attribute(ATTRIBUTE_GROUP).Value;
                    }
                    if (service.Attribute(ATTRIBUTE_VERSION) != null)
                    {
                        serviceVersionString = service.Attribute(ATTRIBUTE_VERSION).Value;
                    }
                    if (service.Attribute(ATTRIBUTE_MINVERSION) != null)
                    {
                        service_update.MinVersion = new System.Version(service.Attribute(ATTRIBUTE_MINVERSION).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_MINAK) != null)
                    {
                        service_update.MinAk = Int32.Parse(service.Attribute(ATTRIBUTE_MINAK).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_MINOS) != null)
                    {
                        service_update.MinOs = new System.Version(service.Attribute(ATTRIBUTE_MINOS).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_MAXVERSION) != null)
                    {
                        service_update.MaxVersion = new System.Version(service.Attribute(ATTRIBUTE_MAXVERSION).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_MAXAK) != null)
                    {
                        service_update.MaxAk = Int32.Parse(service.Attribute(ATTRIBUTE_MAXAK).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_MAXOS) != null)
                    {
                        service_update.MaxOs = new System.Version(service.Attribute(ATTRIBUTE_MAXOS).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_DEFAULT_VERSION) != null)
                    {
                        service_update.DefaultVersion = new System.Version(service.Attribute(ATTRIBUTE_DEFAULT_VERSION).Value);
                    }
                    if (service.Attribute(ATTRIBUTE_SHOW_UPDATE_TOAST) != null)
                    {
                        showUpdateToastString = service.Attribute(ATTRIBUTE_SHOW_UPDATE_TOAST).Value;
                    }
                    if (service.Attribute(ATTRIBUTE_NEW_GROUP) != null)
                    {
                        service_update.NewGroupName = service.Attribute(ATTRIBUTE_NEW_GROUP).Value;
                    }
                    if (service.Attribute(ATTRIBUTE_IS_BETA) != null)
                    {
                        betaString = service.Attribute(ATTRIBUTE_IS_BETA).Value;
                    }
                }
                catch (Exception)
                {
                    LogError("ParseAvailableServiceUpdates: Failed to parse configuration");
                    throw new Exception("Failed to parse configuration");
                }
                // Name, Group and Version are required, and text made only of whitespace counts as
                // missing. The resulting throw aborts the whole parse.
                if ((string.IsNullOrWhiteSpace(service_update.ServiceName)) ||
                    (string.IsNullOrWhiteSpace(service_update.GroupName)) ||
                    (string.IsNullOrWhiteSpace(serviceVersionString)))
                {
                    LogError("ParseAvailableServiceUpdates: Missing attribute(s)");
                    throw new Exception("Missing attribute(s)");
                }
                LogInfo("ParseAvailableServiceUpdates: Service entry, group = " + service_update.GroupName + ", name = " + service_update.ServiceName + ", version = " + serviceVersionString);
                if (!string.IsNullOrWhiteSpace(service_update.NewGroupName))
                {
                    LogInfo("ParseAvailableServiceUpdates: group change to = " + service_update.NewGroupName);
                }
                // Parsed only after the required-attribute check, so an absent Version reports
                // "Missing attribute(s)" while a malformed one reports a parse failure.
                try
                {
                    service_update.ServiceVersion = new System.Version(serviceVersionString);
                }
                catch (Exception)
                {
                    LogError("ParseAvailableServiceUpdates: Failed to parse configuration");
                    throw new Exception("Failed to parse configuration");
                }
                // Case-insensitive comparison: "True" or "TRUE" gives true, while "yes", "1" or an
                // absent attribute gives false.
                service_update.ShowUpdateToast = showUpdateToastString.ToLower().Equals(VALUE_TRUE.ToLower());
                service_update.IsBeta = betaString.ToLower().Equals(VALUE_TRUE.ToLower());
                updateList.Add(service_update);
            }
            // Entries keep the manifest's document order, which is also the order they are checked
            // and logged.
            return updateList;
        }

        /* CheckServiceUpdates()
         * Gets an XML documnet as a parameter, parses it and  checks for each service if the new version test is ok .
         * Validates based on :   Version  , hardware limitation , OS limitatiotion, User minimum and maximum OS restrictions.
         * Gets version number via a calls to
         * 1. OS and AK version via ServiceUpdaterUtils
         * 2. Specific app version via a call to Registry 
         * 
         */
        private bool CheckServiceUpdates(XDocument confXml)
        {
            LogInfo("CheckServiceUpdates: enter");
            bool updatesAvailable = false;

            // Exceptions from parsing are not caught here. They propagate to the caller, which
            // returns false.
            var serviceUpdates = ParseServiceUpdates(confXml);

            foreach (ServiceUpdate updateItem in serviceUpdates)
            {
                // Entries without the toast flag are skipped before any registry or OS query.
                if (!updateItem.ShowUpdateToast)
                {
                    LogInfo("CheckServiceUpdates: No update toast enabled for this service, skipping");
                    continue;
                }
                // For example, Group "Maps" and Name "Traffic" give the plugins key path followed
                // by Maps\Traffic.
                string path = SERVICE_HOST_PLUGINS_PATH + updateItem.GroupName + "\\" + updateItem.ServiceName;

                // A missing or blank Path value means the service is treated as not installed, and
                // the entry is skipped.
                if (string.IsNullOrWhiteSpace(ServiceUpdaterUtils.GetRegistryString(path, REGISTRY_VALUE_PLUGIN_PATH)))
                {
                    LogInfo("CheckServiceUpdates: Service not present in device, skipping");
                    continue;
                }
                string currentVersionString = ServiceUpdaterUtils.GetRegistryString(path, REGISTRY_VALUE_PLUGIN_VERSION);
                System.Version currentServiceVersion;

                // Read current version number via a registry read
                if (string.IsNullOrWhiteSpace(currentVersionString))
                {
                    currentServiceVersion = updateItem.DefaultVersion;
                }
                else
                {
                    try
                    {
                        currentServiceVersion = new System.Version(currentVersionString);
                    }
                    catch (Exception)
                    {
                        LogError("CheckServiceUpdates: Failed to parse current service version");
                        // This throw leaves the loop, so results found for earlier services are
                        // lost and the caller returns false.
                        throw new Exception("Failed to parse current service version");
                    }
                }
                LogInfo("CheckServiceUpdates: Current version = " + currentServiceVersion.ToString());
                if ((!updateItem.MinVersion.Equals(new System.Version(0, 0, 0, 0))) &&
                    (currentServiceVersion < updateItem.MinVersion))
                {
                    LogInfo("CheckServiceUpdates: Min current service version doesn't match. Minimum = " + updateItem.MinVersion.ToString() + ", current = " + currentServiceVersion.ToString());
                    continue;
                }
                // Inclusive upper bound: an installed version equal to MaxVersion still passes.
                if ((!updateItem.MaxVersion.Equals(new System.Version(0, 0, 0, 0))) &&
                    (currentServiceVersion > updateItem.MaxVersion))
                {
                    LogInfo("CheckServiceUpdates: Max current service doesn't match. Maximum = " + updateItem.MaxVersion.ToString() + ", current = " + currentServiceVersion.ToString());
                    continue;
                }

                // Read OS version via prototype implementation
                OSVersionInfo osVersionInfo = ServiceUpdaterUtils.GetOSVersionInformation();
                // The OS query result is fetched for every entry that reaches this point. A null
                // result only skips the entry when an OS or AK limit is actually set.
                if (!updateItem.MinOs.Equals(new System.Version(0, 0, 0, 0)))
                {
                    if (osVersionInfo == null)
                    {
                        LogError("CheckServiceUpdates: Failed to query OS version");
                        continue;
                    }
                    var currentOS = new System.Version(osVersionInfo.Major, osVersionInfo.Minor, 0, 0);
                    
                    if (currentOS < updateItem.MinOs)
                    {
                        LogInfo("CheckServiceUpdates: Min OS doesn't match. Minimum = " + updateItem.MinOs.ToString(2) + ", current = " + currentOS.ToString(2));
                        continue;
                    }
                }

                if (!updateItem.MaxOs.Equals(new System.Version(0, 0, 0, 0)))
                {
                    if (osVersionInfo == null)
                    {
                        LogError("CheckServiceUpdates: Failed to query OS version");
                        continue;
                    }
                    // Built the same way as for the minimum check, so both OS bounds compare
                    // against the same major.minor.0.0 value.
                    var currentOS = new System.Version(osVersionInfo.Major, osVersionInfo.Minor, 0, 0);
                    
                    if (currentOS > updateItem.MaxOs)
                    {
                        LogInfo("CheckServiceUpdates: Max OS doesn't match. Maximum = " + updateItem.MaxOs.ToString(2) + ", current = " + currentOS.ToString(2));
                        continue;
                    }
                }
                // The fallback of 0 is never compared, because each AK check below skips the entry
                // first when the OS information is null.
                int ak = osVersionInfo != null ? osVersionInfo.AK : 0;
                // A MinAK of 5 with a device AK of 5 passes, while a device AK of 4 skips the
                // entry.
                if (updateItem.MinAk != 0)
                {
                    if (osVersionInfo == null)
                    {
                        LogError("CheckServiceUpdates: Failed to query AK version");
                        continue;
                    }

                    if (ak < updateItem.MinAk)
                    {
                        LogInfo("CheckServiceUpdates: Min AK doesn't match. Minimum = " + updateItem.MinAk + ", current = " + ak);
                        continue;
                    }
                }
                // Inclusive upper bound: a device AK equal to MaxAK passes.
                if (updateItem.MaxAk != 0)
                {
                    if (osVersionInfo == null)
                    {
                        LogError("CheckServiceUpdates: Failed to query AK version");
                        continue;
                    }

                    if (ak > updateItem.MaxAk)
                    {
                        LogInfo("CheckServiceUpdates: Max AK doesn't match. Maximum = " + updateItem.MaxAk + ", current = " + ak);
                        continue;
                    }
                }

                // Chekc if we found a service with a higher version than the one it is currently running 
                if (updateItem.ServiceVersion > currentServiceVersion)
                {
                    updatesAvailable = true;
                    // do not break we have to check and log all services
                }
            }
            // The logged result is the same value returned to Run, which decides whether the toast
            // is sent.
            LogInfo("CheckServiceUpdates: Updates available: " + updatesAvailable);
            return updatesAvailable;
        }

        /// <summary>
        /// The logging helpers only forward to the EtwLogHelper singleton, which Run initialises
        /// before any check starts.
        /// </summary>
        internal static void LogInfo(string message)
        {
            EtwLogHelper.Instance().LogInfo(message);
        }

        internal static void LogWarning(string message)
        {
            EtwLogHelper.Instance().LogWarning(message);
        }

        internal static void LogError(string message)
        {
            EtwLogHelper.Instance().LogError(message);
        }
    }
}
