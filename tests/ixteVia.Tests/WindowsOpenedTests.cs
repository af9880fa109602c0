/*
 * Tests for the windows the main window opens: the device manager (G16), network diagnostics
 * (G17) and the log window (G15), plus run at logon from the settings (S4) and the taskbar
 * thumbnail (S5). Each form is built as DeviceForm builds it and driven through its own handlers;
 * the modal confirmations and prompts they open are answered from a UI-thread timer. Opening the
 * log file or a folder starts an outside program (the shell's opener), so those are not tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;
using ixteVia.UI;
using Xunit;

namespace ixteVia.Tests
{
    /// <summary>
    /// The tests share one live ConfigManager.Config and the same speakers. Each test that changes
    /// a setting, a name, a hidden flag or a power state puts it back in its finally block, so
    /// later tests start from the same names and states.
    /// </summary>
    public class WindowsOpenedTests
    {
        /// <summary>Answers every modal dialog that opens while it lives, and keeps their titles.</summary>
        private sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// Titles are added in the order the dialogs are first seen. A test can therefore
            /// assert the exact sequence, as the remove test does with a confirmation followed by a
            /// result.
            /// </summary>
            public readonly List<string> Titles = new List<string>();
            /// <summary>
            /// This is a WinForms timer, so its Tick runs on the thread that created it. A modal
            /// dialog's message loop keeps pumping that thread, so the timer still fires while
            /// ShowDialog blocks the handler under test.
            /// </summary>
            private readonly Timer _timer;

            /// <summary>Prompts get the text and OK; others get Yes, or the given answer.</summary>
            public Dialogs(string text = null, Action<Form> answer = null)
            {
                // HashSet.Add returns false for a form already in the set, so each modal dialog is
                // answered once. Without this, a dialog that is still closing could be counted
                // twice in Titles on the next 50 ms tick.
                var seen = new HashSet<Form>();
                // The timer is created inside UiThread.Run so that it belongs to the UI thread.
                // Only then does its Tick run where the dialogs live.
                _timer = UiThread.Run(() => new Timer { Interval = 50 });
                _timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot first. Setting DialogResult closes the dialog, which
                    // changes Application.OpenForms while it would otherwise still be enumerated.
                    // The seen.Add inside Where has the side effect of marking each form as
                    // handled.
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && seen.Add(f)).ToList())
                    {
                        // The title is recorded before the dialog is answered. A test can then
                        // wait on a title such as "Device Renamed" even if that dialog is the last
                        // one to open.
                        Titles.Add(f.Text);
                        // A dialog whose direct children include a TextBox is treated as a prompt.
                        // Boxes nested inside panels are not found by this check.
                        var box = f.Controls.OfType<TextBox>().FirstOrDefault();
                        // A custom answer replaces both default rules. That answer must set
                        // DialogResult itself or click a button; otherwise the dialog stays open
                        // and the handler never returns.
                        if (answer != null) answer(f);
                        else if (box != null) { box.Text = text; f.DialogResult = DialogResult.OK; }
                        else f.DialogResult = DialogResult.Yes;
                    }
                };
                // The timer is started on the UI thread, the same thread that owns it.
                UiThread.Run(() => _timer.Start());
            }

            /// <summary>
            /// Disposing stops the timer. Dialogs that open after the using block ends are not
            /// answered.
            /// </summary>
            public void Dispose() => UiThread.Run(() => _timer.Dispose());
        }

        /// <summary>
        /// Every form in these tests is opened through this helper. The theme is initialised, the
        /// form is constructed and it is shown, all on the UI thread, and the live form is returned
        /// to the test thread.
        /// </summary>
        private static T Open<T>(Func<T> create) where T : Form =>
            UiThread.Run(() => { ThemeManager.Initialize(); var f = create(); f.Show(); return f; });

        /// <summary>
        /// Closing is marshalled to the UI thread because the form's handle belongs to that thread.
        /// </summary>
        private static void Close(Form form) => UiThread.Run(() => form.Close());

        /// <summary>The device manager as ShowDeviceManagementForm opens it, once its first load is done.</summary>
        private static DeviceManagementForm OpenManager()
        {
            // Both speakers are given names so that they appear in DeviceNames. Their addresses
            // become the list the form is built from.
            ConfigManager.Config.SetDeviceFriendlyName(Speaker.LivingRoom, "Living Room");
            ConfigManager.Config.SetDeviceFriendlyName(Speaker.Kitchen, "Kitchen");
            // The keys are snapshotted with ToList. The remove test later deletes Kitchen from
            // DeviceNames while this list is still in use.
            var ips = ConfigManager.Config.DeviceNames.Keys.ToList();
            var form = Open(() => new DeviceManagementForm(ips));
            // The row count must match the address count. With two speakers, the wait ends only
            // when both rows exist and the refresh button has been re-enabled.
            Assert.True(Wait.Until(() => form.Field<Button>("_refreshBtn").Enabled && Rows(form).Count == ips.Count));
            return form;
        }

        /// <summary>The table's rows; read on the UI thread (inside UiThread.Run or Wait.Until).</summary>
        private static List<ListViewItem> Rows(DeviceManagementForm form) =>
            form.Field<ListView>("_devicesList").Items.Cast<ListViewItem>().ToList();

        /// <summary>
        /// The method returns the text of the row whose Tag equals the address, or null if there is
        /// no such row. The remove test relies on that null.
        /// </summary>
        private static string Row(DeviceManagementForm form, string ip) =>
            Rows(form).FirstOrDefault(r => (string)r.Tag == ip)?.Text;

        /// <summary>Selects the speaker's row only, then runs the handler as its button does.</summary>
        private static void Act(DeviceManagementForm form, string ip, string handler) => UiThread.Run(() =>
        {
            // Every row's Selected flag is assigned, not only the target row's. Any selection left
            // over from an earlier action is cleared, so the handler sees exactly one selected
            // speaker.
            foreach (var row in Rows(form)) row.Selected = (string)row.Tag == ip;
            // The form itself is passed as the sender, matching the signature of a click handler.
            form.Call(handler, form, EventArgs.Empty);
        });

        /// <summary>
        /// The method reads one field from the speaker's devices/current response. The tests use it
        /// to check powerState after a command.
        /// </summary>
        private static string Device(string ip, string field) => (string)Speaker.Get(ip, "devices/current")[field];

        [Fact]
        public void DeviceManager_BothViews()
        {
            var form = OpenManager();
            try
            {
                Assert.Equal("✅ Kitchen (100W)", UiThread.Run(() => Row(form, Speaker.Kitchen))); // status mark, name and power rating
                // Switching to the pivot view should show the split container and list one entry
                // per configured speaker.
                UiThread.Run(() => form.SwitchToPivotView());
                Assert.True(UiThread.Run(() => form.Field<SplitContainer>("_pivotView").Visible));
                Assert.Equal(2, UiThread.Run(() => form.Field<ListBox>("_deviceListBox").Items.Count));
                // Selecting index 1 fills the details box for that entry. The assertion only
                // checks for the expected name.
                UiThread.Run(() => form.Field<ListBox>("_deviceListBox").SelectedIndex = 1);
                Assert.Contains("Stand-in One", UiThread.Run(() => form.Field<RichTextBox>("_deviceDetailsBox").Text));
                // Toggling from the pivot view should bring back the table panel.
                UiThread.Run(() => form.Call("OnToggleView", form, EventArgs.Empty));
                Assert.True(UiThread.Run(() => form.Field<Panel>("_tableViewPanel").Visible));
            }
            finally { Close(form); }
        }

        [Fact]
        public void DeviceManager_RefreshFetchesSelectedAgain()
        {
            var form = OpenManager();
            try
            {
                // LastUpdated is captured before the refresh. The wait below then requires a
                // strictly newer value, which shows that the selected speaker was fetched again
                // rather than read from the cache.
                var before = ConfigManager.Config.DeviceInfoCache[Speaker.Kitchen].LastUpdated;
                Act(form, Speaker.Kitchen, "OnRefreshDevice");
                // The refresh button re-enabling is also awaited, so the row is read only after
                // the refresh has finished.
                Assert.True(Wait.Until(() => ConfigManager.Config.DeviceInfoCache[Speaker.Kitchen].LastUpdated > before
                    && form.Field<Button>("_refreshBtn").Enabled));
                Assert.StartsWith("✅", UiThread.Run(() => Row(form, Speaker.Kitchen)));
            }
            finally { Close(form); }
        }

        [Fact]
        public void DeviceManager_Rename()
        {
            var form = OpenManager();
            try
            {
                // The rename prompt has a TextBox, so it receives "Kitchen Two" and OK. The
                // "Device Renamed" message has no box and is answered Yes.
                using (var dialogs = new Dialogs("Kitchen Two"))
                {
                    Act(form, Speaker.Kitchen, "OnRenameDevice");
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Device Renamed")));
                }
                // The config is checked after the using block, once the timer has stopped.
                Assert.Equal("Kitchen Two", ConfigManager.Config.GetDeviceFriendlyName(Speaker.Kitchen));
                Assert.Equal("Kitchen Two", UiThread.Run(() => Row(form, Speaker.Kitchen)));
            }
            finally { Close(form); ConfigManager.Config.SetDeviceFriendlyName(Speaker.Kitchen, "Kitchen"); }
        }

        [Fact]
        public void DeviceManager_HideAndUnhide()
        {
            var form = OpenManager();
            try
            {
                // After hiding, the row is rebuilt with the 🚫 mark in place of ✅ and keeps the
                // same name and rating.
                Act(form, Speaker.Kitchen, "OnToggleHidden");
                Assert.True(Wait.Until(() => Row(form, Speaker.Kitchen) == "🚫 Kitchen (100W)"));
                Assert.Contains(Speaker.Kitchen, ConfigManager.Config.HiddenDevices);
                // A second toggle on the same speaker has to reverse the first one. The row
                // returns to ✅ and the address leaves HiddenDevices.
                Act(form, Speaker.Kitchen, "OnToggleHidden");
                Assert.True(Wait.Until(() => Row(form, Speaker.Kitchen).StartsWith("✅")));
                Assert.DoesNotContain(Speaker.Kitchen, ConfigManager.Config.HiddenDevices);
            }
            finally { Close(form); ConfigManager.Config.UnhideDevice(Speaker.Kitchen); }
        }

        [Fact]
        public void DeviceManager_Remove()
        {
            var form = OpenManager();
            try
            {
                // With no text and no custom answer, both the confirmation and the result dialog
                // are answered Yes.
                using (var dialogs = new Dialogs())
                {
                    Act(form, Speaker.Kitchen, "OnRemoveDevice");
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Devices Removed")));
                    // The titles must match exactly, so an extra or missing dialog fails the test.
                    Assert.Equal(new[] { "Remove Devices", "Devices Removed" }, dialogs.Titles);
                }
                Assert.Null(UiThread.Run(() => Row(form, Speaker.Kitchen)));
                // The finally block re-adds the friendly name because removal takes Kitchen out of
                // DeviceNames.
                Assert.False(ConfigManager.Config.DeviceNames.ContainsKey(Speaker.Kitchen));
            }
            finally { Close(form); ConfigManager.Config.SetDeviceFriendlyName(Speaker.Kitchen, "Kitchen"); }
        }

        [Fact]
        public void DeviceManager_PowerOff()
        {
            // The speaker is restarted first so that the shutdown starts from a powered-on device.
            // The standby state checked below can then only come from the handler.
            Speaker.Post(Speaker.Kitchen, "devices/current/restart");
            var form = OpenManager();
            try
            {
                using (var dialogs = new Dialogs())
                {
                    Act(form, Speaker.Kitchen, "OnShutdownDevice");
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Shutdown Complete")));
                }
                Assert.Equal("standby", Device(Speaker.Kitchen, "powerState"));
            }
            finally { Close(form); Speaker.Post(Speaker.Kitchen, "devices/current/restart"); }
        }

        [Fact]
        public void DeviceManager_Restart()
        {
            // The speaker is powered off first, so "on" after the handler can only come from the
            // restart.
            Speaker.Post(Speaker.Kitchen, "devices/current/powerOff");
            var form = OpenManager();
            try
            {
                using (var dialogs = new Dialogs())
                {
                    Act(form, Speaker.Kitchen, "OnRestartDevice");
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Restart Results")));
                }
                Assert.Equal("on", Device(Speaker.Kitchen, "powerState"));
            }
            finally { Close(form); }
        }

        [Fact]
        public void DeviceManager_Bluetooth()
        {
            // The restart puts the speaker into a state where it is not advertising, and the next
            // line confirms this. Pairing then has to turn advertising on.
            Speaker.Post(Speaker.Kitchen, "devices/current/restart");
            Assert.False((bool)Speaker.Get(Speaker.Kitchen, "devices/current/bluetooth")["advertising"]);
            var form = OpenManager();
            try
            {
                using (var dialogs = new Dialogs())
                {
                    Act(form, Speaker.Kitchen, "OnBluetoothPairing");
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Bluetooth Pairing Active")));
                }
                Assert.True((bool)Speaker.Get(Speaker.Kitchen, "devices/current/bluetooth")["advertising"]);
            }
            finally { Close(form); }
        }

        [Fact]
        public void DeviceManager_PollingIntervalAndHotkeysSaved()
        {
            var form = OpenManager();
            var interval = ConfigManager.Config.PollingIntervalSeconds;
            var hotkeys = ConfigManager.Config.RegisterGlobalHotkeys;
            try
            {
                using (var dialogs = new Dialogs())
                {
                    UiThread.Run(() =>
                    {
                        // Only the form's direct children and their own children are gathered.
                        // Single below requires exactly one NumericUpDown and one "Apply" button
                        // within those two levels and throws otherwise.
                        var controls = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).ToList();
                        // The spinner is set one above the current value. For example, 5 becomes
                        // 6, and that value is then expected both in memory and in the saved file.
                        controls.OfType<NumericUpDown>().Single().Value = interval + 1;
                        controls.OfType<Button>().Single(b => b.Text == "Apply").PerformClick();
                        // Flipping the hotkeys box opens a "Global Hotkeys" dialog. That title is
                        // what the wait below looks for.
                        form.Field<CheckBox>("_chkGlobalHotkeys").Checked = !hotkeys;
                    });
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Global Hotkeys")));
                }
                Assert.Equal(interval + 1, ConfigManager.Config.PollingIntervalSeconds);
                Assert.Equal(!hotkeys, ConfigManager.Config.RegisterGlobalHotkeys);
                // The interval is read back from the config file on disk. This shows that the
                // Apply click saved the file and did not only update the in-memory config.
                Assert.Equal(interval + 1, (int)Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(ConfigManager.ConfigFilePath))["PollingIntervalSeconds"]);
            }
            finally
            {
                Close(form);
                ConfigManager.Config.PollingIntervalSeconds = interval;
                ConfigManager.Config.RegisterGlobalHotkeys = hotkeys;
            }
        }

        /// <summary>The polling Apply and the hotkeys box save at once; outside edits must still be seen.</summary>
        [Fact]
        public async Task OverlappingSaves_StillReloadOnOutsideEdit()
        {
            // Reading Config makes sure the configuration is loaded before the two saves run.
            _ = ConfigManager.Config;
            // The two saves are started together so that they overlap, as they do when Apply and
            // the hotkeys box both save at once.
            await Task.WhenAll(ConfigManager.SaveAsync(), ConfigManager.SaveAsync());
            await Task.Delay(700); // past the window in which a change counts as the program's own save
            var reloaded = new TaskCompletionSource<AppConfig>();
            Action<AppConfig> handler = c => reloaded.TrySetResult(c);
            ConfigManager.ConfigReloaded += handler;
            try
            {
                // The file is rewritten with its own contents. Nothing in the data changes, so a
                // ConfigReloaded event can only come from noticing the write.
                System.IO.File.WriteAllText(ConfigManager.ConfigFilePath, System.IO.File.ReadAllText(ConfigManager.ConfigFilePath));
                // WhenAny returns whichever task finishes first. If ten seconds pass before the
                // reload, the delay task is returned and the Same check fails.
                Assert.Same(reloaded.Task, await Task.WhenAny(reloaded.Task, Task.Delay(10000)));
            }
            finally { ConfigManager.ConfigReloaded -= handler; }
        }

        [Fact]
        public void DeviceManager_TrayIconFromPicker()
        {
            var form = OpenManager();
            var icon = ConfigManager.Config.CustomTrayIcon;
            try
            {
                // The answer tells the dialogs apart by content. The picker has a ListBox, so it
                // gets "speaker.ico" and its accept button is clicked. Any dialog without a
                // ListBox, such as the "Tray Icon Changed" message, is simply closed with OK.
                using (var dialogs = new Dialogs(answer: f =>
                {
                    var list = f.Controls.OfType<ListBox>().FirstOrDefault();
                    if (list == null) { f.DialogResult = DialogResult.OK; return; }
                    list.SelectedItem = "speaker.ico";
                    // Clicking the accept button runs the picker's own accept path rather than
                    // only setting DialogResult. It therefore needs an AcceptButton to be set.
                    f.AcceptButton.PerformClick();
                }))
                {
                    UiThread.Run(() => form.Call("OnChangeTrayIcon", form, EventArgs.Empty));
                    Assert.True(Wait.Until(() => dialogs.Titles.Contains("Tray Icon Changed")));
                }
                Assert.Equal("speaker.ico", ConfigManager.Config.CustomTrayIcon);
            }
            finally { Close(form); ConfigManager.Config.CustomTrayIcon = icon; }
        }

        [Fact]
        public void DeviceManager_KeyboardShortcuts()
        {
            var form = OpenManager();
            // ProcessCmdKey is looked up on Form but invoked on the form instance. Reflection then
            // dispatches to the form's override.
            var key = typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<Keys, object> press = k => UiThread.Run(() => key.Invoke(form, new object[] { new Message(), k }));
            try
            {
                // Ctrl+A selects every row, and Space toggles hidden on the selection. With two
                // speakers, both rows should become 🚫.
                press(Keys.Control | Keys.A);
                press(Keys.Space);
                Assert.True(Wait.Until(() => Rows(form).All(r => r.Text.StartsWith("🚫 "))));
                press(Keys.Control | Keys.A); // the rebuilt table has no selection
                press(Keys.Space);
                Assert.True(Wait.Until(() => Rows(form).All(r => r.Text.StartsWith("✅"))));
                // Escape must either close or hide the form. Both outcomes are accepted, so the
                // assertion checks IsDisposed or not Visible.
                press(Keys.Escape);
                Assert.True(UiThread.Run(() => form.IsDisposed || !form.Visible));
            }
            finally { Close(form); ConfigManager.Config.HiddenDevices.Clear(); }
        }

        /// <summary>Runs one diagnostics button's handler as its click does and returns the report.</summary>
        private static string Diagnose(string handler, DevialetController controller = null)
        {
            // The diagnostics form is built for the Kitchen address. The controller may be null,
            // and only the full test supplies one.
            var form = Open(() => new NetworkDiagnosticsForm(Speaker.Kitchen, controller));
            try
            {
                // The handler returns a Task. That Task is handed to UiThread.Run along with
                // 60000, and the report is read only after this call returns.
                UiThread.Run(() => (Task)form.Call(handler), 60000);
                return UiThread.Run(() => form.Field<TextBox>("_resultsTextBox").Text);
            }
            finally { Close(form); }
        }

        [Fact]
        public void Diagnostics_FullDeviceTest()
        {
            // The controller is initialised synchronously before the form is built, so the full
            // run works against a connected controller.
            using var controller = new DevialetController(Speaker.Kitchen, ConfigManager.Config.PreferredNamespace);
            controller.InitializeAsync().Wait();
            var report = Diagnose("RunFullDiagnosticsAsync", controller);
            Assert.Contains("✅ Device is reachable", report);
            Assert.Contains("✅ Port 80: Open", report);
            Assert.Contains("✅ Devialet API: Accessible", report);
            // The counts come from the speaker's responses. The test expects six sources and no
            // lost packets.
            Assert.Contains("Sources available: 6", report);
            Assert.Contains("Packet loss: 0%", report);
            Assert.Contains("HTTP Status: 200", report);
            Assert.DoesNotContain("ERROR", report);
        }

        [Fact]
        public void Diagnostics_Ping()
        {
            Assert.Contains("✅ Device is reachable", Diagnose("RunPingTestAsync"));
        }

        [Fact]
        public void Diagnostics_PortTest()
        {
            var report = Diagnose("RunPortTestAsync");
            Assert.Contains("✅ Port 80: Open", report);
            // Only port 80 is open on the speaker, so 443 must be reported as closed.
            Assert.Contains("❌ Port 443: Closed/Filtered", report);
        }

        [Fact]
        public void Diagnostics_NetworkInfo()
        {
            // Mono reports every Linux interface's state as Unknown, so none is listed as up here.
            var report = Diagnose("GetNetworkInfoAsync");
            // The report uses "\n" line breaks; the StartsWith check would fail on "\r\n".
            Assert.StartsWith("=== NETWORK INFORMATION ===\nLocal Network Interfaces:", report);
            Assert.Contains("Target device: " + Speaker.Kitchen, report);
        }

        [Fact]
        public void Diagnostics_ZeroconfScan()
        {
            Environment.SetEnvironmentVariable("IXTEVIA_MDNS_SCAN_MS", "300"); // 5 s for each of 32 types otherwise
            string report;
            // The variable is cleared in the finally block even if the scan throws, so later scans
            // run with their normal timing.
            try { report = Diagnose("RunComprehensiveZeroconfScanAsync"); }
            finally { Environment.SetEnvironmentVariable("IXTEVIA_MDNS_SCAN_MS", null); }
            // Two unique devices are expected: the two configured speakers.
            Assert.Contains("Total unique devices found: 2", report);
            Assert.Contains("Living Room (127.0.0.2) - Web Server", report);
            Assert.Contains("TARGET DEVICE FOUND", report);
        }

        private static LogForm OpenLog() => Open(() => new LogForm());

        /// <summary>
        /// This must be read on the UI thread, inside UiThread.Run or Wait.Until, like Rows.
        /// </summary>
        private static string LogText(LogForm form) => form.Field<TextBox>("txtLog").Text;

        [Fact]
        public void Log_ShowsLiveEntries()
        {
            var form = OpenLog();
            try
            {
                // A fresh Guid makes the marker unique, so an entry from an earlier test cannot
                // satisfy the wait.
                var marker = "live " + Guid.NewGuid();
                // The entry is written from a thread-pool thread. The form has to receive it from
                // outside the UI thread.
                Task.Run(() => LoggingService.Info("TEST", marker)).Wait();
                // The line format pads the columns. "INFO" plus five spaces fills 9 characters,
                // and "TEST" plus nine spaces fills 13, with the message after that.
                Assert.True(Wait.Until(() => LogText(form).Contains("INFO     TEST         " + marker)));
            }
            finally { Close(form); }
        }

        [Fact]
        public void Log_LevelFilterFromSettings()
        {
            var form = OpenLog();
            var level = ConfigManager.Config.MinimumLogLevel;
            try
            {
                var settings = Open(() => new SettingsForm());
                UiThread.Run(() => settings.Field<ComboBox>("_logLevel").SelectedIndex = (int)LogLevel.Warning); // listed in enum order
                // The save runs with the accept button as the sender and finishes before the
                // entries below are written. The new level is therefore in effect for both
                // entries.
                settings.Await("SaveAndCloseAsync", UiThread.Run(() => (Button)settings.AcceptButton));
                Close(settings);
                // Info is below Warning, so only the second entry should reach the log view.
                LoggingService.Info("TEST", "below the filter");
                LoggingService.Warning("TEST", "at the filter");
                Assert.True(Wait.Until(() => LogText(form).Contains("at the filter")));
                Assert.DoesNotContain("below the filter", UiThread.Run(() => LogText(form)));
            }
            finally { ConfigManager.Config.MinimumLogLevel = level; LoggingService.SetMinimumLogLevel(level); Close(form); }
        }

        [Fact]
        public void Log_CopyAllAndClear()
        {
            // The marker is logged before the form opens, so it reaches the display as history
            // rather than as a live entry.
            var marker = "copy " + Guid.NewGuid();
            LoggingService.Info("TEST", marker);
            var form = OpenLog();
            try
            {
                // The click and the clipboard read happen in the same UI-thread call, so nothing
                // else can change the clipboard in between.
                var copied = UiThread.Run(() => { form.Field<Button>("btnCopyAll").PerformClick(); return Clipboard.GetText(); });
                Assert.Contains(marker, copied);
                UiThread.Run(() => form.Field<Button>("btnClearDisplay").PerformClick());
                // Clearing replaces the display with a single notice, and the earlier marker must
                // be gone.
                Assert.True(Wait.Until(() => LogText(form).Contains("Log display cleared")));
                Assert.DoesNotContain(marker, UiThread.Run(() => LogText(form)));
            }
            finally { Close(form); }
        }

        [Fact]
        public void Log_BesideMainWindowAtScreenEdge_StaysOnScreen()
        {
            var main = Open(() => new DeviceForm());
            var saved = ConfigManager.Config.LogWindow;
            try
            {
                // An empty WindowState has no saved bounds, so the log window is placed beside the
                // main window.
                ConfigManager.Config.LogWindow = new Models.WindowState(); // no saved bounds: placed beside the main window
                var area = UiThread.Run(() => Screen.FromControl(main).WorkingArea);
                // The main window is put 5 pixels from the right edge of the working area.
                // Anything placed to its right would start off screen.
                UiThread.Run(() => main.Location = new System.Drawing.Point(area.Right - main.Width - 5, area.Top));
                var form = OpenLog();
                // Only the top-left corner is checked against the working area.
                try { Assert.True(UiThread.Run(() => area.Contains(form.Location))); }
                finally { Close(form); }
            }
            finally { ConfigManager.Config.LogWindow = saved; Dialog.CloseMain(main); }
        }

        [Fact]
        public void Settings_RunAtLogon()
        {
            var was = StartupManager.IsSetToRunOnStartup();
            try
            {
                // The first pass sets the opposite of the current state and the second pass sets
                // it back. Each pass uses a fresh settings form, and the finally block restores
                // the state if a pass fails.
                foreach (var on in new[] { !was, was })
                {
                    var form = Open(() => new SettingsForm());
                    UiThread.Run(() => form.Field<CheckBox>("_runAtLogon").Checked = on);
                    form.Await("SaveAndCloseAsync", UiThread.Run(() => (Button)form.AcceptButton));
                    Close(form);
                    Assert.Equal(on, StartupManager.IsSetToRunOnStartup());
                }
            }
            finally { StartupManager.SetRunOnStartup(was); }
        }

        [Fact]
        public void MainWindow_TaskbarThumbnailAnswersDwm()
        {
            var form = Open(() => new DeviceForm());
            var failures = new List<string>();
            // The watcher collects TASKBAR entries at Debug or above whose message starts with
            // "Failed". Handling the messages must produce none.
            Action<LogEntry> watch = e => { if (e.Category == "TASKBAR" && e.Level >= LogLevel.Debug && e.Message.StartsWith("Failed")) failures.Add(e.Message); };
            LoggingService.OnLog += watch;
            try
            {
                // The null-conditional lets the wait begin before the manager field has been
                // assigned. It ends once the manager exists and reports that it is enabled.
                Assert.True(Wait.Until(() => form.Field<TaskbarThumbnailManager>("_taskbarThumbnailManager")?.Field<bool>("_isEnabled") == true));
                var wndProc = typeof(DeviceForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (var msg in new[] { 0x0323, 0x0326 })
                    UiThread.Run(() => wndProc.Invoke(form, new object[] { Message.Create(form.Handle, msg, IntPtr.Zero, (IntPtr)(200 << 16 | 150)) }));
                // After both messages, the manager must hold a cached bitmap.
                Assert.NotNull(form.Field<TaskbarThumbnailManager>("_taskbarThumbnailManager").Field<System.Drawing.Bitmap>("_cachedBitmap"));
                Assert.Empty(failures);
            }
            finally { LoggingService.OnLog -= watch; Close(form); }
        }
    }
}
