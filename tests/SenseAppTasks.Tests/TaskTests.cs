/*
 * Runs each background task against the stubs and checks the toasts it prints and the settings it
 * leaves. Each test sets environment variables and writes registry folders, LocalSettings.json and
 * the update file. xUnit builds a new instance for every test, so the constructor gives each test
 * a fresh temporary current directory with cleared variables. Dispose restores the old directory
 * and deletes the temporary one.
 */
using System;
using System.IO;
using SenseSettingsBackgroundTask;
using ToastHelper;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Xunit;

// The tasks share the process's variables, current directory and console
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SenseAppTasks.Tests
{
    // Each test runs a task as the task host does, in a new current directory holding the settings and the registry
    public sealed class TaskTests : IDisposable
    {
        /// <summary>
        /// The registry stub reads key paths as folders under registry/ in the current directory.
        /// This is group G's key, and each service gets one subfolder under it.
        /// </summary>
        private const string PLUGINS = "registry/Software/OEM/Nokia/NokiaSvcHost/Plugins/G/";
        private const string S = "<Service Name='S' Group='G' Version='1.1.0.0' ShowUpdateToast='true'";
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public TaskTests()
        {
            Environment.CurrentDirectory = directory;
            // Setting a variable to null deletes it, so the stubs fall back to their defaults.
            // Location is Allowed, the service does not answer, the passive group is UserPaused,
            // the OS is unknown and AK is 0.
            foreach (string name in new[] { "LOCATION_ACCESS", "SENSE_SERVICE_VERSION", "SENSE_PASSIVE", "OS_VERSION", "AK" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        // Runs the task and returns what it printed: the toasts it showed
        private static string Run(IBackgroundTask task)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The toast stub prints to Console.Out, so the output is captured here. The finally
            // block restores the console even if the task throws.
            Console.SetOut(output);
            try
            {
                var instance = new BackgroundTaskInstance();
                task.Run(instance);
                // This blocks until the task completes its deferral, so a task that never calls
                // Complete hangs the test.
                instance.WaitForCompletion();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Installs service S of group G at 1.0.0.0 and service D of group G with no version, then runs the task over the file
        private static string RunMarketplaceUpdateTask(string file)
        {
            Directory.CreateDirectory(PLUGINS + "S");
            File.WriteAllText(PLUGINS + "S/Path", @"C:\Plugins\S.dll");
            File.WriteAllText(PLUGINS + "S/Version", "1.0.0.0");
            // D gets a Path but no Version file, so its installed version reads as null.
            Directory.CreateDirectory(PLUGINS + "D");
            File.WriteAllText(PLUGINS + "D/Path", @"C:\Plugins\D.dll");
            // The stub package folder is the test program's folder, which every test shares, so
            // each run overwrites this file. The Updates folder must already exist there, because
            // WriteAllText does not create folders.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Updates", "MarketplaceUpdates.xml"), file);
            return Run(new MarketplaceUpdateTask());
        }

        /// <summary>
        /// A missing key gives null; a stored value comes back as a bool or a string.
        /// </summary>
        private static object Setting(string key) => ApplicationData.Current.LocalSettings.Values[key];

        [Theory]
        [InlineData("<Service Name='S' Group='G' Version='1.1.0.0' ShowUpdateToast='true'/>", true)]
        [InlineData("<Service Name='S' Group='G' Version='1.0.0.0' ShowUpdateToast='true'/>", false)]
        [InlineData("<Service Name='S' Group='G' ShowUpdateToast='true'/>", false)]
        public void MarketplaceUpdateTaskShowsToastWhenAListedServiceIsNewer(string service, bool toast)
        {
            // Absent is far newer than anything installed but has no registry folder. It must give
            // no toast, so only the first entry decides the result.
            string output = RunMarketplaceUpdateTask("<MarketplaceUpdates>" + service + "<Service Name='Absent' Group='G' Version='9.0.0.0' ShowUpdateToast='true'/></MarketplaceUpdates>");

            // A toast must be exactly one line, with launch ToastLaunch=1 and an empty second
            // text. When no toast is expected, the output must be empty.
            Assert.Equal(toast ? "<toast launch=\"ToastLaunch=1\"><visual><binding template=\"ToastText02\"><text id=\"1\">" + ToastUtils.GetUpdateAvailableToastText() + "</text><text id=\"2\"></text></binding></visual></toast>" + Environment.NewLine : "", output);
        }

        [Fact]
        public void SenseLocationStateTaskStoresLocationAndShowsToastOnChange()
        {
            // On the first run nothing is stored and access is unset, meaning Allowed. The task
            // shows no toast and stores true.
            Assert.Equal("", Run(new SenseLocationStateTask()));
            Assert.Equal(true, Setting("Location"));

            // Location is now denied, the service answers and passive sensing is on, so the change
            // gives a toast and stores false.
            Environment.SetEnvironmentVariable("LOCATION_ACCESS", "DeniedBySystem");
            Environment.SetEnvironmentVariable("SENSE_SERVICE_VERSION", "1.0");
            Environment.SetEnvironmentVariable("SENSE_PASSIVE", "UserEnabled");
            Assert.Contains(ToastUtils.GetLocationChangedToastText(), Run(new SenseLocationStateTask()));
            Assert.Equal(false, Setting("Location"));
        }

        // OS 10.0 and AK 5 where os is given; S is newer than the 1.0.0.0 installed, D has no version installed
        [Theory]
        [InlineData(S + " MinVersion='1.0.0.0' MaxVersion='1.0.0.0' MinOS='9.0' MaxOS='11.0' MinAK='5' MaxAK='5'/>", "10.0", true)]
        [InlineData("<Service Name='S' Group='G' Version='1.1.0.0' ShowUpdateToast='false'/>", "10.0", false)]
        [InlineData(S + " MinVersion='1.0.0.1'/>", "10.0", false)]
        [InlineData(S + " MaxVersion='0.9.0.0'/>", "10.0", false)]
        [InlineData(S + " MinOS='10.1'/>", "10.0", false)]
        [InlineData(S + " MaxOS='9.0'/>", "10.0", false)]
        [InlineData(S + " MinOS='9.0'/>", null, false)]
        [InlineData(S + " MaxOS='11.0'/>", null, false)]
        [InlineData(S + " MinAK='6'/>", "10.0", false)]
        [InlineData(S + " MaxAK='4'/>", "10.0", false)]
        [InlineData("<Service Name='D' Group='G' Version='1.0.0.0' ShowUpdateToast='true'/>", null, false)]
        [InlineData("<Service Name='D' Group='G' Version='1.0.0.0' DefaultVersion='0.9.0.0' ShowUpdateToast='true'/>", null, true)]
        public void MarketplaceUpdateTaskHoldsEachServiceToItsLimits(string service, string os, bool toast)
        {
            Environment.SetEnvironmentVariable("OS_VERSION", os);
            Environment.SetEnvironmentVariable("AK", "5");

            // This checks only whether anything was printed, not the text.
            Assert.Equal(toast, RunMarketplaceUpdateTask("<MarketplaceUpdates>" + service + "</MarketplaceUpdates>") != "");
        }

        // Each file lists S, newer than installed, beside its fault
        [Theory]
        [InlineData("<Updates>" + S + "/></Updates>")]
        [InlineData("<MarketplaceUpdates>" + S + "/><Service Group='G' Version='1.1.0.0'/></MarketplaceUpdates>")]
        [InlineData("<MarketplaceUpdates>" + S + "/><Service Name='D' Version='1.1.0.0'/></MarketplaceUpdates>")]
        [InlineData("<MarketplaceUpdates>" + S + "/><Service Name='D' Group='G' Version='1.x'/></MarketplaceUpdates>")]
        [InlineData("<MarketplaceUpdates>" + S + " MinOS='ten'/></MarketplaceUpdates>")]
        public void MarketplaceUpdateTaskShowsNoToastForAMalformedFile(string file)
        {
            // The rows have a wrong root, a Service with no Name, one with no Group, an unreadable
            // version and an unreadable MinOS. In each case no toast is expected, even for S.
            Assert.Equal("", RunMarketplaceUpdateTask(file));
        }

        // Location was stored as allowed; only DeniedBySystem counts as denied
        [Theory]
        [InlineData("DeniedBySystem", "1.0", null, false)]
        [InlineData("DeniedBySystem", null, "UserEnabled", false)]
        [InlineData("DeniedByUser", "1.0", "UserEnabled", true)]
        public void SenseLocationStateTaskShowsNoToastUnlessPassiveSensingIsOn(string access, string service, string passive, bool stored)
        {
            File.WriteAllText("LocalSettings.json", "{\"Location\":true}");
            Environment.SetEnvironmentVariable("LOCATION_ACCESS", access);
            Environment.SetEnvironmentVariable("SENSE_SERVICE_VERSION", service);
            Environment.SetEnvironmentVariable("SENSE_PASSIVE", passive);

            // No row expects a toast, yet the stored value still follows the access state. The
            // first two rows store false even though the passive group is paused in one and the
            // service is down in the other.
            Assert.Equal("", Run(new SenseLocationStateTask()));
            Assert.Equal(stored, Setting("Location"));
        }

        [Fact]
        public void SenseServiceVersionTaskShowsLearnMoreToastOnceAfterVersionChange()
        {
            File.WriteAllText("LocalSettings.json", "{\"SenseServiceVersion\":\"1.0\"}");
            Environment.SetEnvironmentVariable("SENSE_SERVICE_VERSION", "2.0");

            // The first run after a version change only records an update date.
            Assert.Equal("", Run(new SenseServiceVersionTask()));
            Assert.NotNull(Setting("SenseServiceUpdateDate"));

            // The second run shows the learn-more toast and removes every setting, including the
            // stored version.
            Assert.Contains(ToastUtils.GetLearnMoreToastText(), Run(new SenseServiceVersionTask()));
            Assert.Equal(0, ApplicationData.Current.LocalSettings.Values.Count);

            // With nothing stored, a third run neither shows a toast nor stores anything.
            Assert.Equal("", Run(new SenseServiceVersionTask()));
            Assert.Equal(0, ApplicationData.Current.LocalSettings.Values.Count);
        }
    
        // An update noticed hoursAgo (none where null): a stale one, the same version, the service not answering
        [Theory]
        [InlineData("1.0", 49, "2.0")]
        [InlineData("2.0", null, "2.0")]
        [InlineData("1.0", 1, null)]
        public void SenseServiceVersionTaskLeavesSettingsAsTheyAre(string storedVersion, int? hoursAgo, string service)
        {
            // ToFileTime stores the local time as a Windows file time. So 49 hours back writes a
            // date just over two days old, and 1 hour back a recent one; with the service down,
            // that recent date must stay.
            string settings = "{\"SenseServiceVersion\":\"" + storedVersion + "\"" + (hoursAgo == null ? "" : ",\"SenseServiceUpdateDate\":\"" + DateTime.Now.AddHours(-hoursAgo.Value).ToFileTime() + "\"") + "}";
            File.WriteAllText("LocalSettings.json", settings);
            Environment.SetEnvironmentVariable("SENSE_SERVICE_VERSION", service);

            Assert.Equal("", Run(new SenseServiceVersionTask()));
            // Comparing the file's text checks that no setting was added, removed or changed.
            Assert.Equal(settings, File.ReadAllText("LocalSettings.json"));
        }
    }
}
