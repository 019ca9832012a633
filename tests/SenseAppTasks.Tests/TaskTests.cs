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
    // Each test runs a task as the start does, in a new current directory holding the settings and the registry
    public sealed class TaskTests : IDisposable
    {
        private const string PLUGIN = "registry/Software/OEM/Nokia/NokiaSvcHost/Plugins/G/S/";
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public TaskTests()
        {
            Environment.CurrentDirectory = directory;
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
            Console.SetOut(output);
            try
            {
                var instance = new BackgroundTaskInstance();
                task.Run(instance);
                instance.WaitForCompletion();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string RunMarketplaceUpdateTask(string services)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Updates", "MarketplaceUpdates.xml"), "<MarketplaceUpdates>" + services + "</MarketplaceUpdates>");
            return Run(new MarketplaceUpdateTask());
        }

        private static object Setting(string key) => ApplicationData.Current.LocalSettings.Values[key];

        [Theory]
        [InlineData("<Service Name='S' Group='G' Version='1.1.0.0' ShowUpdateToast='true'/>", true)]
        [InlineData("<Service Name='S' Group='G' Version='1.0.0.0' ShowUpdateToast='true'/>", false)]
        [InlineData("<Service Name='S' Group='G' ShowUpdateToast='true'/>", false)]
        public void MarketplaceUpdateTaskShowsToastWhenAListedServiceIsNewer(string service, bool toast)
        {
            Directory.CreateDirectory(PLUGIN);
            File.WriteAllText(PLUGIN + "Path", @"C:\Plugins\S.dll");
            File.WriteAllText(PLUGIN + "Version", "1.0.0.0");

            string output = RunMarketplaceUpdateTask(service + "<Service Name='Absent' Group='G' Version='9.0.0.0' ShowUpdateToast='true'/>");

            Assert.Equal(toast ? "<toast launch=\"ToastLaunch=1\"><visual><binding template=\"ToastText02\"><text id=\"1\">" + ToastUtils.GetUpdateAvailableToastText() + "</text><text id=\"2\"></text></binding></visual></toast>" + Environment.NewLine : "", output);
        }

        [Fact]
        public void SenseLocationStateTaskStoresLocationAndShowsToastOnChange()
        {
            Assert.Equal("", Run(new SenseLocationStateTask()));
            Assert.Equal(true, Setting("Location"));

            Environment.SetEnvironmentVariable("LOCATION_ACCESS", "DeniedBySystem");
            Environment.SetEnvironmentVariable("SENSE_SERVICE_VERSION", "1.0");
            Environment.SetEnvironmentVariable("SENSE_PASSIVE", "UserEnabled");
            Assert.Contains(ToastUtils.GetLocationChangedToastText(), Run(new SenseLocationStateTask()));
            Assert.Equal(false, Setting("Location"));
        }

        [Fact]
        public void SenseServiceVersionTaskShowsLearnMoreToastOnceAfterVersionChange()
        {
            File.WriteAllText("LocalSettings.json", "{\"SenseServiceVersion\":\"1.0\"}");
            Environment.SetEnvironmentVariable("SENSE_SERVICE_VERSION", "2.0");

            Assert.Equal("", Run(new SenseServiceVersionTask()));
            Assert.NotNull(Setting("SenseServiceUpdateDate"));

            Assert.Contains(ToastUtils.GetLearnMoreToastText(), Run(new SenseServiceVersionTask()));
            Assert.Equal(0, ApplicationData.Current.LocalSettings.Values.Count);

            Assert.Equal("", Run(new SenseServiceVersionTask()));
            Assert.Equal(0, ApplicationData.Current.LocalSettings.Values.Count);
        }
    }
}
