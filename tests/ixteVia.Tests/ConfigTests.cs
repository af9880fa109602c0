/*
 * Tests for the services the jobs rest on: configuration (S1), the log file (S2), DuckyScript
 * hotkeys (S3) and the install ID on links (S6). ConfigManager is static and picks its folder
 * once per process from LocalApplicationData, which Mono takes from XDG_DATA_HOME, so a module
 * initializer points that at a fresh temp folder before any test runs. The start with a corrupt
 * file needs a ConfigManager of its own and runs in a second AppDomain.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using ixteVia.Models;
using ixteVia.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognizes this attribute by its full name in System.Runtime.CompilerServices,
    /// so declaring it here is enough for Init below to be emitted as a module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ixteVia.Tests
{
    /// <summary>
    /// Holds the root data folder for the whole test run. Each test that points XDG_DATA_HOME at a
    /// subfolder sets it back to DataHome in a finally block.
    /// </summary>
    internal static class TestHome
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every run gets a folder name no
        /// earlier run has used.
        /// </summary>
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ixteVia-tests-" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            // Only the variable is set here; the folder itself is not created by this code.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }
    }

    /// <summary>
    /// The facts in the main domain share one static ConfigManager, so their saves and changes are
    /// visible to one another. Tests that need a first start run in a separate AppDomain and pass
    /// plain values back through SetData and GetData.
    /// </summary>
    public class ConfigTests
    {

        /// <summary>
        /// Reads the file on disk rather than ConfigManager.Config, so assertions check what was
        /// actually written.
        /// </summary>
        private static JObject ReadConfigFile() => JObject.Parse(File.ReadAllText(ConfigManager.ConfigFilePath));

        [Fact]
        public void FirstRun_LoadsDefaultsFromLocalAppData()
        {
            // A first run of its own, in a fresh home, whatever the tests before it saved.
            var home = Path.Combine(TestHome.DataHome, "first");
            // Environment variables are process-wide, so the domain created next sees this home
            // when its own ConfigManager picks a folder on first use.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // Reusing the current SetupInformation gives the new domain the same application base,
            // so it can load the test and program assemblies.
            var domain = AppDomain.CreateDomain("first", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // FirstStart runs inside the new domain. Its results come back only as primitive
                // values stored with SetData.
                domain.DoCallBack(FirstStart);
                // This flag was captured before ConfigManager.Config was first touched, so false
                // means no file existed when the run began.
                Assert.False((bool)domain.GetData("existed"));
                Assert.Equal(Path.Combine(home, "ixteVia", "config.json"), (string)domain.GetData("path"));
                Assert.Equal(AppConstants.UI.POLLING_INTERVAL_SECONDS, (int)domain.GetData("interval"));
                Assert.Equal("CTRL ALT PAGEUP", (string)domain.GetData("volumeUp"));
                Assert.Equal("192.0.2.9", (string)domain.GetData("name"));
            }
            finally
            {
                // Unloading drops that domain's ConfigManager. Restoring the variable afterwards
                // keeps later tests on the shared home.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestHome.DataHome);
            }
        }

        private static void FirstStart()
        {
            var domain = AppDomain.CurrentDomain;
            domain.SetData("existed", File.Exists(ConfigManager.ConfigFilePath));
            var config = ConfigManager.Config;
            domain.SetData("path", ConfigManager.ConfigFilePath);
            domain.SetData("interval", config.PollingIntervalSeconds);
            domain.SetData("volumeUp", config.CustomHotkeyMappings["VolumeUp"]);
            domain.SetData("name", config.GetDeviceFriendlyName("192.0.2.9"));
            ConfigManager.Dispose();
        }

        [Fact]
        public async Task Save_WritesFile_AndBacksUpThePreviousOne()
        {
            ConfigManager.Config.SetDeviceFriendlyName("127.0.0.2", "Kitchen");
            await ConfigManager.SaveAsync();
            // The name is stored under DeviceNames, keyed by the device address.
            Assert.Equal("Kitchen", (string)ReadConfigFile()["DeviceNames"]["127.0.0.2"]);

            var backups = Path.Combine(ConfigManager.ConfigDirectory, "backups");
            ConfigManager.Config.SetDeviceFriendlyName("127.0.0.2", "Lounge");
            await ConfigManager.SaveAsync();
            // The pattern "config_2*.json" leaves out the config_corrupted_ copies kept in the
            // same folder. The last name in sorted order is taken as the newest backup.
            var newest = Directory.GetFiles(backups, "config_2*.json").OrderBy(f => f).Last();
            // The backup holds the value from before the second save, which proves the old file
            // was copied before it was overwritten.
            Assert.Equal("Kitchen", (string)JObject.Parse(File.ReadAllText(newest))["DeviceNames"]["127.0.0.2"]);
            Assert.Equal("Lounge", (string)ReadConfigFile()["DeviceNames"]["127.0.0.2"]);

            // Saves that overlap, as quick clicks make them, each succeed.
            for (int round = 0; round < 10; round++)
                await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => Task.Run(ConfigManager.SaveAsync)));
        }

        [Fact]
        public void UpdateConfig_MarksDirty_AndEnsureSavedWrites()
        {
            ConfigManager.UpdateConfig(c => c.VolumeStepSize = 7, "step 7");
            // The second argument describes the change. Entries are matched with EndsWith because
            // GetRecentChanges may put something in front of the description.
            Assert.Contains(ConfigManager.GetRecentChanges(), c => c.EndsWith("step 7"));
            ConfigManager.EnsureSaved();
            Assert.Equal(7, (int)ReadConfigFile()["VolumeStepSize"]);
            // After EnsureSaved nothing is pending, so SaveIfDirty returns false.
            Assert.False(ConfigManager.SaveIfDirty());
        }

        [Fact]
        public async Task RefusedFolder_KeepsFolderInUse_ThenOutsideEditIsReloaded_AndCorruptEditIsSetAside()
        {
            // A folder that cannot be made leaves the paths, the saves and the watcher as they were.
            ConfigManager.Initialize();
            var path = ConfigManager.ConfigFilePath;
            // Directories cannot be created under /proc, so the move fails and returns false.
            Assert.False(await ConfigManager.UpdateAppDataLocation("/proc/ixtevia-nope"));
            Assert.Equal(path, ConfigManager.ConfigFilePath);
            await ConfigManager.SaveAsync();
            await Task.Delay(700); // past the window in which a change counts as the program's own save
            // TrySetResult is used so that a second reload event does not throw on a completed
            // source.
            var reloaded = new TaskCompletionSource<AppConfig>();
            Action<AppConfig> handler = c => reloaded.TrySetResult(c);
            ConfigManager.ConfigReloaded += handler;
            try
            {
                var json = ReadConfigFile();
                json["PollingIntervalSeconds"] = 42;
                // The edit comes from outside ConfigManager, so only its watcher can notice it.
                File.WriteAllText(ConfigManager.ConfigFilePath, json.ToString());
                // WhenAny returns the reload task only if the event fires within 10 seconds.
                Assert.Same(reloaded.Task, await Task.WhenAny(reloaded.Task, Task.Delay(10000)));
                Assert.Equal(42, reloaded.Task.Result.PollingIntervalSeconds);
                // The same instance shows that the reloaded object has replaced Config.
                Assert.Same(reloaded.Task.Result, ConfigManager.Config);
            }
            finally
            {
                // The event is static, so the handler is removed to keep it from outliving this
                // test.
                ConfigManager.ConfigReloaded -= handler;
            }

            // A broken edit keeps the settings in use and leaves a copy in backups.
            await Task.Delay(700);
            var current = ConfigManager.Config;
            var backups = Path.Combine(ConfigManager.ConfigDirectory, "backups");
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(ConfigManager.ConfigFilePath, "{ \"PollingIntervalSeconds\": ");
            // Polls at most 100 times at 100 ms intervals, about 10 seconds, until the corrupt
            // copy appears.
            for (int i = 0; i < 100 && Directory.GetFiles(backups, "config_corrupted_*").Length == 0; i++)
                await Task.Delay(100);
            Assert.NotEmpty(Directory.GetFiles(backups, "config_corrupted_*"));
            Assert.Same(current, ConfigManager.Config);
            // Leaves valid JSON in the shared file for the tests that follow and read it.
            await ConfigManager.SaveAsync();
        }

        [Fact]
        public void WindowExit_CleansUpOnce_ToTheEnd()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TestHome.DataHome, "exit"));
            var domain = AppDomain.CreateDomain("exit", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(ExitAsTheWindowDoes);
                // Both OnApplicationExit and CleanupServices are invoked, yet exactly one cleanup
                // must start.
                Assert.Equal(1, (int)domain.GetData("cleanups"));
                Assert.True((bool)domain.GetData("completed"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestHome.DataHome);
            }
        }

        private static void ExitAsTheWindowDoes()
        {
            // ApplicationExit's handler, then the finally block of RunGUIMode, with the window's mutex.
            ConfigManager.UpdateConfig(c => c.VolumeStepSize = 9);
            var program = typeof(ConfigManager).Assembly.GetType("ixteVia.Program");
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // Mutex(true) is owned by the calling thread from creation, as it is while the window
            // is running.
            program.GetField("_mutex", flags).SetValue(null, new System.Threading.Mutex(true));
            // The members are non-public statics, so reflection is used to reach them. The sender
            // is null, as nothing here raises the event.
            program.GetMethod("OnApplicationExit", flags).Invoke(null, new object[] { null, EventArgs.Empty });
            program.GetMethod("CleanupServices", flags).Invoke(null, null);
            var log = LoggingService.GetAll();
            // Counts the log entries that mark a cleanup start. A second cleanup would make the
            // count 2.
            AppDomain.CurrentDomain.SetData("cleanups", log.Count(e => e.Contains("Starting service cleanup")));
            AppDomain.CurrentDomain.SetData("completed", log.Any(e => e.Contains("Application shutdown completed")));
        }

        [Fact]
        public void CorruptFileAtStart_IsSetAside_AndDefaultsUsed()
        {
            var dir = Path.Combine(TestHome.DataHome, "corrupt");
            Directory.CreateDirectory(dir);
            // The unparsable file is written before the domain starts, so its ConfigManager meets
            // it on its first load.
            File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");
            var domain = AppDomain.CreateDomain("corrupt", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("dir", dir);
                domain.DoCallBack(StartInDataDir);
                Assert.Equal(AppConstants.UI.POLLING_INTERVAL_SECONDS, (int)domain.GetData("interval"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // The folder is new to this test, so exactly one corrupted copy means the start set
            // aside the broken file once.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "backups"), "config_corrupted_*"));
        }

        private static void StartInDataDir()
        {
            // Wait is needed because DoCallBack runs a synchronous delegate.
            ConfigManager.UpdateAppDataLocation((string)AppDomain.CurrentDomain.GetData("dir")).Wait();
            AppDomain.CurrentDomain.SetData("interval", ConfigManager.Config.PollingIntervalSeconds);
            ConfigManager.Dispose();
        }

        [Fact]
        public void DataFolder_MovedAwayOnAndBack_IsKeptAfterRestart_WithTodaysLog()
        {
            var home = Path.Combine(TestHome.DataHome, "move");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                // Each pair is a folder to move to and the folder expected afterwards. The empty
                // string moves back to the default home/ixteVia.
                foreach (var (moveTo, expected) in new[] { (Path.Combine(home, "custom"), Path.Combine(home, "custom")),
                    (Path.Combine(home, "custom2"), Path.Combine(home, "custom2")), ("", Path.Combine(home, "ixteVia")) })
                {
                    StartInNewDomain(moveTo);
                    // The second domain starts without a move and must both find the moved folder
                    // and write today's log into it.
                    Assert.Equal((expected, true), StartInNewDomain(null));
                }
                // A change made after a move is written by the auto-save timer alone.
                Assert.True(StartInNewDomain(Path.Combine(home, "custom3"), autoSave: true).Item2);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestHome.DataHome);
            }
        }

        private static (string, bool) StartInNewDomain(string moveTo, bool autoSave = false)
        {
            var domain = AppDomain.CreateDomain("move", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("moveTo", moveTo);
                domain.SetData("autoSave", autoSave);
                domain.DoCallBack(StartAndMove);
                // The flag returned depends on the mode: the auto-save result or the log check.
                return ((string)domain.GetData("dir"), (bool)domain.GetData(autoSave ? "autoSaved" : "logged"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void StartAndMove()
        {
            ConfigManager.Initialize(); // as Program starts
            // Null data fails the is-string test, so no move happens. An empty string becomes a
            // null argument, which moves back to the default folder.
            if (AppDomain.CurrentDomain.GetData("moveTo") is string moveTo)
                ConfigManager.UpdateAppDataLocation(moveTo.Length == 0 ? null : moveTo).Wait();
            if ((bool)AppDomain.CurrentDomain.GetData("autoSave"))
            {
                ConfigManager.UpdateConfig(c => c.VolumeStepSize = 3, "step 3");
                var saved = false;
                // Checks once a second for up to the auto-save interval plus 10 seconds.
                for (int i = 0; i < AppConstants.ConfigDefaults.AUTO_SAVE_INTERVAL_SECONDS + 10 && !saved; i++)
                {
                    Task.Delay(1000).Wait();
                    // Matches the exact text "VolumeStepSize": 3, with its comma, so it relies on
                    // indented output with a property after it.
                    saved = File.ReadAllText(ConfigManager.ConfigFilePath).Contains("\"VolumeStepSize\": 3,");
                }
                AppDomain.CurrentDomain.SetData("autoSaved", saved);
            }
            AppDomain.CurrentDomain.SetData("dir", ConfigManager.AppDataDirectory);
            var marker = Guid.NewGuid().ToString("N");
            LoggingService.Warning("TEST", marker);
            // The log file is named by the local date, for example app-2024-05-01.log.
            var log = Path.Combine(ConfigManager.AppDataDirectory, $"app-{DateTime.Now:yyyy-MM-dd}.log");
            AppDomain.CurrentDomain.SetData("logged", File.Exists(log) && File.ReadAllText(log).Contains(marker));
            ConfigManager.Dispose();
        }

        [Fact]
        public void SourceBackWithNewId_KeepsItsNameAndHiddenState()
        {
            var config = ConfigManager.Config;
            config.SourceFriendlyNames["optical-1"] = "Television";
            config.HiddenSources.Add("optical-1");
            config.SourceIdentifiers["optical-1"] = new SourceIdentifier { SourceId = "optical-1", DeviceId = "device-a", SourceType = "optical" };
            // The source returns under a new id but with the same device and type. Cleanup carries
            // its name and hidden state from optical-1 over to optical-2.
            ConfigManager.CleanupInvalidSourceEntries(new[] { new Source { SourceId = "optical-2", DeviceId = "device-a", Type = "optical" } }.ToList());
            Assert.Equal("Television", config.SourceFriendlyNames["optical-2"]);
            Assert.True(config.IsSourceHidden("optical-2"));
        }

        [Fact]
        public void LogFile_ReceivesEntriesAtConfiguredLevel()
        {
            var marker = Guid.NewGuid().ToString("N");
            LoggingService.SetMinimumLogLevel(LogLevel.Warning);
            try
            {
                LoggingService.Info("TEST", "info " + marker);
                LoggingService.Warning("TEST", "warning " + marker);
            }
            finally
            {
                // Resets the level to Info even if logging threw, so later tests log normally.
                LoggingService.SetMinimumLogLevel(LogLevel.Info);
            }
            // Flushes before reading, so the file already holds both calls' output.
            LoggingService.Flush();
            var log = File.ReadAllText(Path.Combine(ConfigManager.AppDataDirectory, $"app-{DateTime.Now:yyyy-MM-dd}.log"));
            // The category is padded to 12 characters: "TEST" plus 8 spaces.
            Assert.Single(log.Split('\n'), l => l.Contains("[Warning] [TEST        ] warning " + marker));
            Assert.DoesNotContain("info " + marker, log);
        }

        [Fact]
        public void DuckyScript_ParsesAndFormats_AndRejectsBadScripts()
        {
            // Modifiers 3 are Alt (1) and Ctrl (2) as in Win32 hotkeys, and 0x4D is the virtual
            // key for M. Lowercase input parses too.
            Assert.Equal(((uint, uint)?)(3u, 0x4Du), DuckyScriptParser.ParseHotkey("ctrl alt m"));
            Assert.Equal("Ctrl+Alt+M", DuckyScriptParser.FormatHotkey(3, 0x4D));
            Assert.All(AppConfig.GetDefaultHotkeyMappings().Values, s => Assert.True(DuckyScriptParser.IsValidHotkey(s), s));
            // The checks reject keys joined with "+", modifiers with no key, and two keys with no
            // modifier.
            Assert.Null(DuckyScriptParser.ParseHotkey("CTRL+M"));
            Assert.Null(DuckyScriptParser.ParseHotkey("CTRL ALT"));
            Assert.Null(DuckyScriptParser.ParseHotkey("A B"));
        }

        [Fact]
        public void InstallId_IsMadeOnce_AndAppendedToLinks()
        {
            // The URL is built before the id is read, so the following assertions show the id made
            // on first use stays the same.
            var url = InstallLicenseService.FormatUrlWithTelemetry(AppConstants.AboutBox.FULL_HOMEPAGE_URL);
            var id = InstallLicenseService.GetLicenseId();
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal($"{AppConstants.AboutBox.FULL_HOMEPAGE_URL}?license={id}&version={AppConstants.APP_VERSION}", url);
            Assert.Equal(id, InstallLicenseService.GetLicenseId());
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ixteVia"))
                Assert.Equal(id, key?.GetValue("LicenseId"));
            // A URL that already has a query gets "&license=" appended, and includeVersion false
            // leaves the version out.
            Assert.EndsWith($"?a=1&license={id}", InstallLicenseService.FormatUrlWithTelemetry("http://127.0.0.1/?a=1", includeVersion: false));
        }
    }
}
