/*
 * The main window's jobs G1-G8 and its side of C3-C5, each run as the program runs it: DeviceForm is
 * created and shown on the UI thread as Program does, its private handlers are called as their
 * events would call them, and the stand-in speakers are read directly to see what reached them.
 * Modal dialogs are answered from a second thread (Answer), the way a user would close them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;
using ixteVia.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ixteVia.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose bracket every
    /// test. Both reset the shared config; Dispose also closes any window the test opened and puts
    /// the polling interval back.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// The window opened by the current test, or null when it opened none.
        /// </summary>
        private DeviceForm _form;

        /// <summary>
        /// Read while the instance is built, before the constructor changes polling, so Dispose can
        /// restore the value.
        /// </summary>
        private readonly int _pollingSeconds = ConfigManager.Config.PollingIntervalSeconds;

        public MainWindowTests()
        {
            SavedSpeakers();
            // With one-second polling, a change made directly on a speaker reaches the window
            // within the waits below.
            ConfigManager.Config.PollingIntervalSeconds = 1;
        }

        /// <summary>Both speakers saved under their names; nothing favourite, hidden or renamed.</summary>
        private static void SavedSpeakers()
        {
            var config = ConfigManager.Config;
            // Every list the window reads at start-up is reset. Favourites would trigger an
            // auto-connect, hidden entries would drop rows, and the cache, source names, icons and
            // hidden sources would change what the rows show.
            config.DeviceNames.Clear();
            config.DeviceNames[Speaker.LivingRoom] = "Living Room";
            config.DeviceNames[Speaker.Kitchen] = "Kitchen";
            config.FavoriteDevices.Clear();
            config.HiddenDevices.Clear();
            config.DeviceInfoCache.Clear();
            config.HiddenSources.Clear();
            config.SourceFriendlyNames.Clear();
            config.SourceCustomIcons.Clear();
            config.SuppressHideDeviceConfirmation = false;
            config.MinimizeToTrayOnStartup = false;
            // A connect address left behind by a switch test would make the next window connect on
            // its own.
            CommandLineArgs.ConnectToIp = null;
        }

        public void Dispose()
        {
            // The window is closed first, and then the config and polling interval are put back.
            if (_form != null) Dialog.CloseMain(_form);
            SavedSpeakers();
            ConfigManager.Config.PollingIntervalSeconds = _pollingSeconds;
        }

        /// <summary>
        /// beforeShow runs after construction and before Show, which lets C4 start the window
        /// minimised and off the taskbar.
        /// </summary>
        private DeviceForm Open(Action<DeviceForm> beforeShow = null) =>
            _form = UiThread.Run(() => { ThemeManager.Initialize(); var f = new DeviceForm(); beforeShow?.Invoke(f); f.Show(); return f; });

        /// <summary>
        /// Reads a private field of the open window by name.
        /// </summary>
        private T Get<T>(string field) => _form.Field<T>(field);

        /// <summary>The speaker's row in the list (on the UI thread).</summary>
        private ListViewItem Row(string ip) => Get<ListView>("_deviceList").Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag as string == ip);

        /// <summary>
        /// Retries until the row exists, because rows appear only once the list load has finished.
        /// </summary>
        private void Select(string ip) => Assert.True(Wait.Until(() => Pick(Row(ip))));

        /// <summary>Selects the row alone, as a click does.</summary>
        private static bool Pick(ListViewItem row)
        {
            if (row == null) return false;
            // Clearing first leaves a single selection, as a plain click does. The assignment's
            // value, true, is returned so that Pick fits inside Wait.Until.
            row.ListView.SelectedItems.Clear();
            return row.Selected = true;
        }

        /// <summary>Opens the window on the saved list and connects to the speaker by double-click.</summary>
        private void OpenConnected(string ip)
        {
            Open();
            Select(ip);
            // The double-click handler connects to the selected row. The wait then needs both the
            // playback panel and at least one source row.
            _form.Await("OnDeviceDoubleClickAsync");
            Assert.True(Wait.Until(() => Get<Panel>("_playbackPanel").Visible && Get<ListView>("_sourcesList").Items.Count > 0));
        }

        /// <summary>
        /// Reads the speaker's current source state under the devices namespace.
        /// </summary>
        private static JObject Now(string ip) => Speaker.Get(ip, "devices/current/sources/current");

        [Fact]
        public void G1_Start_ListsSavedSpeakersAndConnectsToFavourite()
        {
            // Windows closed by earlier tests still end their list load in an auto-connect for a
            // few seconds; a favourite saved before then would reach them.
            System.Threading.Thread.Sleep(4000);
            ConfigManager.Config.DeviceInfoCache.Clear(); // what such windows cached would mark the system leader
            // Kitchen alone is favourite, so the window must connect to it without any click.
            ConfigManager.Config.FavoriteDevices.Add(Speaker.Kitchen);
            Open();
            Assert.True(Wait.Until(() => Row(Speaker.LivingRoom) != null && Row(Speaker.Kitchen) != null));
            var living = UiThread.Run(() => Row(Speaker.LivingRoom));
            Assert.EndsWith("Living Room", living.SubItems[1].Text); // after the 🧠 mark once a window has cached it as system leader
            // The third column shows the online icon, and the tooltip lists address and status on
            // separate lines.
            Assert.Equal(AppConstants.DeviceStatus.GetStatusIcon("online"), living.SubItems[2].Text);
            Assert.Contains($"IP Address: {Speaker.LivingRoom}\nStatus: {AppConstants.DeviceStatus.ONLINE}", living.ToolTipText);
            // Image keys mark favourites: filled for Kitchen and empty for the living room.
            Assert.Equal("filled", UiThread.Run(() => Row(Speaker.Kitchen).ImageKey));
            Assert.Equal("empty", living.ImageKey);

            // The auto-connect follows the list load, so up to 15 seconds are allowed.
            Assert.True(Wait.Until(() => Get<Panel>("_playbackPanel").Visible, 15000));
            Assert.Equal(Speaker.Kitchen, Get<string>("_currentIp"));
            Assert.True(Wait.Until(() => Get<Label>("_connectedDeviceName").Text.StartsWith("Kitchen") && Get<ListView>("_sourcesList").Items.Count > 0));
        }

        [Fact]
        public void G2_Discover_FromEmptyList_SavesAndListsFoundSpeakers()
        {
            // With no saved names, the window asks whether to look for speakers. Declining leaves
            // a single placeholder row.
            ConfigManager.Config.DeviceNames.Clear();
            var declined = Dialog.Answer("No Saved Devices", DialogResult.No);
            Open();
            declined.Wait();
            Assert.True(Wait.Until(() => Row("placeholder") != null));

            // Discover must find both speakers, save their names and list them, within 15 seconds.
            UiThread.Run(() => Get<ToolStripButton>("_discoverButton").PerformClick());
            Assert.True(Wait.Until(() => Row(Speaker.LivingRoom) != null && Row(Speaker.Kitchen) != null, 15000));
            Assert.Equal("Living Room", ConfigManager.Config.DeviceNames[Speaker.LivingRoom]);
            Assert.Equal("Kitchen", ConfigManager.Config.DeviceNames[Speaker.Kitchen]);
        }

        [Fact]
        public void G3_ListActions_FavouriteRenameHide()
        {
            // An awaited save (F2, Delete) comes only after the earlier saves have ended: a save that
            // overlaps another waits for it, so the row takes its name and the list reloads later.
            Open();
            // F2 on the selected row opens the rename dialog, which is answered Galley.
            Select(Speaker.Kitchen);
            var renamed = Dialog.Answer("Rename Device", DialogResult.OK, "Galley");
            UiThread.Run(() => _form.Call("OnDeviceListKeyDown", _form, new KeyEventArgs(Keys.F2)));
            renamed.Wait();
            Assert.True(Wait.Until(() => Row(Speaker.Kitchen).SubItems[1].Text == "Galley"));
            Assert.Equal("Galley", ConfigManager.Config.DeviceNames[Speaker.Kitchen]);

            // Delete hides as the menu does: after a Yes, and never the last speaker shown.
            var confirmed = Dialog.Answer("Hide Device", DialogResult.Yes);
            UiThread.Run(() => _form.Call("OnDeviceListKeyDown", _form, new KeyEventArgs(Keys.Delete)));
            confirmed.Wait();
            Assert.Contains(Speaker.Kitchen, ConfigManager.Config.HiddenDevices);
            Assert.True(Wait.Until(() => Row(Speaker.Kitchen) == null && Row(Speaker.LivingRoom) != null));
            Select(Speaker.LivingRoom);
            // Only the living room is shown now, so Delete must refuse instead of asking.
            var refused = Dialog.Answer("Cannot Hide Last Device", DialogResult.OK);
            UiThread.Run(() => _form.Call("OnDeviceListKeyDown", _form, new KeyEventArgs(Keys.Delete)));
            refused.Wait();
            Assert.DoesNotContain(Speaker.LivingRoom, ConfigManager.Config.HiddenDevices);

            // The menu's rename reloads the list, here with Kitchen shown again.
            ConfigManager.Config.HiddenDevices.Clear();
            renamed = Dialog.Answer("Rename Device", DialogResult.OK, "Kitchen");
            // RenameDevice takes the address directly and needs no selected row.
            UiThread.Run(() => _form.Call("RenameDevice", Speaker.Kitchen));
            renamed.Wait();
            Assert.True(Wait.Until(() => Row(Speaker.Kitchen)?.SubItems[1].Text.EndsWith("Kitchen") == true)); // 🧠 as in G1

            // The selected living room is the row that the Space key below acts on.
            Select(Speaker.LivingRoom);
            // In one UI-thread step, so that the list's auto-connect never sees a favourite.
            var stars = UiThread.Run(() =>
            {
                var kitchen = Row(Speaker.Kitchen);
                var living = Row(Speaker.LivingRoom);
                // The click at x 10, two pixels into Kitchen's row, is expected to hit the star
                // and make Kitchen the favourite.
                _form.Call("OnDeviceListMouseClick", _form, new MouseEventArgs(MouseButtons.Left, 1, 10, kitchen.Bounds.Y + 2, 0));
                var afterClick = $"{string.Join(",", ConfigManager.Config.FavoriteDevices)} {kitchen.ImageKey}";
                // Space toggles the selected living room. In the expected snapshot only the living
                // room is then favourite, and Kitchen's star is empty.
                _form.Call("OnDeviceListKeyDown", _form, new KeyEventArgs(Keys.Space));
                var afterSpace = $"{string.Join(",", ConfigManager.Config.FavoriteDevices)} {kitchen.ImageKey} {living.ImageKey}";
                // Toggling the living room again leaves no favourite at all.
                _form.Call("ToggleDeviceFavorite", living);
                return new[] { afterClick, afterSpace, $"{ConfigManager.Config.FavoriteDevices.Count} {living.ImageKey}" };
            });
            Assert.Equal(new[] { $"{Speaker.Kitchen} filled", $"{Speaker.LivingRoom} empty filled", "0 empty" }, stars);
        }

        [Fact]
        public void G3_ListActions_AddManuallyAndRemove()
        {
            // Kitchen's saved name is removed so that it can be added back by hand at its address.
            ConfigManager.Config.DeviceNames.Remove(Speaker.Kitchen);
            Open();
            Assert.True(Wait.Until(() => Row(Speaker.LivingRoom) != null));
            // The typed address has spaces around it, and the row must show it trimmed inside the
            // default name.
            var typed = Dialog.Answer("Manual Device Entry", DialogResult.OK, " 127.0.0.3 ");
            _form.Await("AddManualDevice");
            typed.Wait();
            // After the 🧠 mark once the status refresh of a window closed earlier has cached it as system leader.
            Assert.True(Wait.Until(() => Row(Speaker.Kitchen)?.SubItems[1].Text.EndsWith("Manual Device (127.0.0.3)") == true));

            // Two reloads at once, as two quick F5 presses, end with one row per speaker.
            UiThread.Run(() => Task.WhenAll((Task)_form.Call("LoadSavedDevices"), (Task)_form.Call("LoadSavedDevices")), 30000);
            Assert.Equal(2, UiThread.Run(() => Get<ListView>("_deviceList").Items.Count));

            // Remove asks first; after a Yes, the saved name and the row must both disappear.
            var confirmed = Dialog.Answer("Remove Device", DialogResult.Yes);
            _form.Await("RemoveDevice", Speaker.Kitchen);
            confirmed.Wait();
            Assert.False(ConfigManager.Config.DeviceNames.ContainsKey(Speaker.Kitchen));
            Assert.True(Wait.Until(() => Row(Speaker.Kitchen) == null));
        }

        [Fact]
        public void G4_Connect_ShowsStateKeepsItCurrentAndReturns()
        {
            OpenConnected(Speaker.LivingRoom);
            var now = Now(Speaker.LivingRoom);
            // The volume is read under the devices namespace and compared with the slider.
            var volume = (int)Speaker.Get(Speaker.LivingRoom, "devices/current/sources/current/soundControl/volume")["volume"];
            Assert.StartsWith("Living Room", Get<Label>("_connectedDeviceName").Text);
            Assert.Contains((string)now["source"]["type"], Get<Label>("_currentSourceName").Text);
            Assert.Contains((string)now["metadata"]["title"], Get<Label>("_nowPlayingLabel").Text);
            Assert.Equal(volume, Get<TrackBar>("_volumeSlider").Value);
            Assert.Equal((string)now["muteState"] == "muted", Get<bool>("_isMuted"));
            // The night-mode tooltip must say enabled or disabled to match the speaker.
            Assert.Contains(Speaker.Get(Speaker.LivingRoom, "devices/current/settings/audio/nightMode")["nightMode"].ToString() == "on"
                ? "enabled" : "disabled", UiThread.Run(() => Get<ToolTip>("_toolTip").GetToolTip(Get<Button>("_nightModeBtn"))));

            // The posted value always differs from the current one (21 when it is already 20, else
            // 20), so the poll must visibly move the slider.
            var polled = volume == 20 ? 21 : 20;
            Speaker.Post(Speaker.LivingRoom, "devices/current/sources/current/soundControl/volume", $"{{\"volume\":{polled}}}");
            Assert.True(Wait.Until(() => Get<TrackBar>("_volumeSlider").Value == polled));

            // Stopping the poll means a change made on the speaker must not reach the slider
            // within 2.5 seconds. Starting it again must then bring the change in.
            UiThread.Run(() => _form.Call("TogglePolling"));
            Speaker.Post(Speaker.LivingRoom, "devices/current/sources/current/soundControl/volume", $"{{\"volume\":{volume}}}");
            Assert.False(Wait.Until(() => Get<TrackBar>("_volumeSlider").Value == volume, 2500));
            UiThread.Run(() => _form.Call("TogglePolling"));
            Assert.True(Wait.Until(() => Get<TrackBar>("_volumeSlider").Value == volume));

            // Returning to discovery shows the list, hides playback and clears the current
            // address.
            UiThread.Run(() => _form.Call("ReturnToDiscovery"));
            Assert.True(UiThread.Run(() => Get<ListView>("_deviceList").Visible && !Get<Panel>("_playbackPanel").Visible));
            Assert.Null(Get<string>("_currentIp"));
        }

        [Fact]
        public void G5_PlayPausePreviousNext()
        {
            var spotify = Speaker.Get(Speaker.Kitchen, "devices/current/sources")["sources"].First(s => (string)s["type"] == "spotifyconnect");
            // Starting the spotifyconnect source first gives a track to pause and titles to step
            // through.
            Speaker.Post(Speaker.Kitchen, $"devices/current/sources/{spotify["sourceId"]}/playback/play");
            OpenConnected(Speaker.Kitchen);

            // Await runs the handler on the UI thread and waits for its task, so the speaker's
            // state can be read straight afterwards.
            _form.Await("OnPlayPause");
            Assert.Equal("paused", (string)Now(Speaker.Kitchen)["playingState"]);
            Assert.True(Wait.Until(() => Get<Button>("_playPauseBtn").Text == "▶ Play"));
            _form.Await("OnPlayPause");
            Assert.Equal("playing", (string)Now(Speaker.Kitchen)["playingState"]);
            Assert.True(Wait.Until(() => Get<Button>("_playPauseBtn").Text == "⏸ Pause"));

            var title = (string)Now(Speaker.Kitchen)["metadata"]["title"];
            _form.Await("OnNextTrack");
            var next = (string)Now(Speaker.Kitchen)["metadata"]["title"];
            Assert.NotEqual(title, next);
            Assert.True(Wait.Until(() => Get<Label>("_nowPlayingLabel").Text.Contains(next)));
            // Previous must return to the title that was playing before next.
            _form.Await("OnPreviousTrack");
            Assert.Equal(title, (string)Now(Speaker.Kitchen)["metadata"]["title"]);
        }

        [Fact]
        public void G6_VolumeSliderButtonsAndMute()
        {
            OpenConnected(Speaker.LivingRoom);
            const string path = "devices/current/sources/current/soundControl/volume";
            int Volume() => (int)Speaker.Get(Speaker.LivingRoom, path)["volume"];
            // Sets the slider and calls the throttled handler directly, as a drag would.
            void Slide(int value) => UiThread.Run(() => { Get<TrackBar>("_volumeSlider").Value = value; _form.Call("OnVolumeChangeThrottled"); });

            var start = Volume();
            // The first target is far from the start (30 or 60) and the second is one step
            // further. This checks that a slide straight after another still reaches the speaker.
            Slide(start > 50 ? 30 : 60);
            Assert.True(Wait.Until(() => Volume() == (start > 50 ? 30 : 60)));
            Slide(start > 50 ? 31 : 61);
            Assert.True(Wait.Until(() => Volume() == (start > 50 ? 31 : 61)));

            var before = Volume();
            // The buttons move the volume by 1 here, so up and then down returns to the start.
            _form.Await("OnVolumeUp");
            Assert.Equal(before + 1, Volume());
            _form.Await("OnVolumeDown");
            Assert.Equal(before, Volume());

            var muted = (string)Now(Speaker.LivingRoom)["muteState"] == "muted";
            _form.Await("OnMuteToggle");
            Assert.Equal(!muted, (string)Now(Speaker.LivingRoom)["muteState"] == "muted");
            Assert.True(Wait.Until(() => Get<bool>("_isMuted") == !muted));
            _form.Await("OnMuteToggle");
            Assert.Equal(muted, (string)Now(Speaker.LivingRoom)["muteState"] == "muted");
        }

        [Fact]
        public void G7_SourcesList_SwitchHideCollapse()
        {
            OpenConnected(Speaker.Kitchen);
            ListViewItem SourceRow(string type) => Get<ListView>("_sourcesList").Items.Cast<ListViewItem>().FirstOrDefault(i => (i.Tag as Source)?.Type == type);
            // Picks whichever of airplay2 and upnp is not current, so the switch is a real change.
            var target = (string)Now(Speaker.Kitchen)["source"]["type"] == "airplay2" ? "upnp" : "airplay2";
            Assert.True(Wait.Until(() => Pick(SourceRow(target))));
            _form.Await("SwitchToSelectedSource");
            Assert.Equal(target, (string)Now(Speaker.Kitchen)["source"]["type"]);
            // The new source must be named in the label and marked ▶ in its row's third column.
            Assert.True(Wait.Until(() => Get<Label>("_currentSourceName").Text.Contains(target) && SourceRow(target).SubItems[2].Text == "▶"));

            Assert.True(Wait.Until(() => Pick(SourceRow("line"))));
            var line = UiThread.Run(() => (Source)SourceRow("line").Tag);
            // Hiding the line source records its id and drops its row, while other rows such as
            // optical remain.
            _form.Await("HideSelectedSource");
            Assert.Contains(line.SourceId, ConfigManager.Config.HiddenSources);
            Assert.True(Wait.Until(() => SourceRow("line") == null && SourceRow("optical") != null));

            // A toggle must flip the list's visibility, let the animation timer stop and save the
            // flipped flag; a second toggle then restores everything.
            var collapsed = ConfigManager.Config.MainWindow.SourcesPanelCollapsed;
            UiThread.Run(() => _form.Call("ToggleSourcesPanel"));
            Assert.True(Wait.Until(() => Get<ListView>("_sourcesList").Visible == collapsed && !Get<System.Windows.Forms.Timer>("_collapseAnimationTimer").Enabled));
            // EnsureSaved completes any pending save so the file can be read.
            ConfigManager.EnsureSaved();
            Assert.Equal(!collapsed, (bool)JObject.Parse(System.IO.File.ReadAllText(ConfigManager.ConfigFilePath))["MainWindow"]["SourcesPanelCollapsed"]);
            UiThread.Run(() => _form.Call("ToggleSourcesPanel"));
            Assert.True(Wait.Until(() => Get<ListView>("_sourcesList").Visible == !collapsed && !Get<System.Windows.Forms.Timer>("_collapseAnimationTimer").Enabled));
            Assert.Equal(collapsed, ConfigManager.Config.MainWindow.SourcesPanelCollapsed);
        }

        [Fact]
        public void G7_SourcesManagement_RenameHideAndIcon()
        {
            OpenConnected(Speaker.Kitchen);
            var optical = UiThread.Run(() => Get<ListView>("_sourcesList").Items.Cast<ListViewItem>().Select(i => i.Tag as Source).First(s => s?.Type == "optical"));
            // Three dialog watchers are set up: rename answered Television, the icon picker
            // choosing its second entry, and the manager dialog that drives the other two.
            var renamed = Dialog.Answer("Rename Source", DialogResult.OK, "Television");
            string icon = null;
            var picked = Dialog.On("Choose Icon", d => { var icons = d.Controls.OfType<ListBox>().First(); icons.SelectedIndex = 1; icon = (string)icons.SelectedItem; d.Call("Accept"); });
            // The manager's actions are queued with BeginInvoke onto its own thread, so the nested
            // dialogs they open do not block the watcher.
            var edited = Dialog.On("Sources Management", d => d.BeginInvoke(new Action(() =>
            {
                d.Call("RenameSelected");
                d.Call("ToggleHiddenSelected");
                d.Call("PickIconSelected");
                d.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == "OK").PerformClick();
            })));
            // The handler receives the optical source's id, and the manager's rename, hide and
            // icon actions must all land on that source.
            _form.Await("OnManageSourcesClicked", optical.SourceId, false);
            Task.WaitAll(renamed, picked, edited);
            Assert.Equal("Television", ConfigManager.Config.SourceFriendlyNames[optical.SourceId]);
            Assert.Equal(icon, ConfigManager.Config.SourceCustomIcons[optical.SourceId]);
            Assert.Contains(optical.SourceId, ConfigManager.Config.HiddenSources);
            Assert.True(Wait.Until(() => Get<ListView>("_sourcesList").Items.Cast<ListViewItem>().All(i => (i.Tag as Source)?.Type != "optical")));
        }

        [Fact]
        public void G8_NightModeToggle()
        {
            OpenConnected(Speaker.LivingRoom);
            bool Night() => (string)Speaker.Get(Speaker.LivingRoom, "devices/current/settings/audio/nightMode")["nightMode"] == "on";
            string Tip() => Get<ToolTip>("_toolTip").GetToolTip(Get<Button>("_nightModeBtn"));
            var night = Night();
            _form.Await("OnNightModeToggle");
            Assert.Equal(!night, Night());
            // The tooltip reports the new state, so it starts with enabled when night mode was off
            // before.
            Assert.True(Wait.Until(() => Tip().StartsWith(night ? "Night mode disabled" : "Night mode enabled")));
            _form.Await("OnNightModeToggle");
            Assert.Equal(night, Night());
        }

        [Fact]
        public void C3_ConnectSwitch_OpensWindowConnected()
        {
            Assert.False(CommandLineHandler.ProcessCommandLineArgs(new[] { "-connect:127.0.0.3" }).GetAwaiter().GetResult());
            Open();
            Assert.True(Wait.Until(() => Get<Label>("_connectedDeviceName").Text.StartsWith("Kitchen") && Get<ListView>("_sourcesList").Items.Count > 0));
            Assert.Equal(Speaker.Kitchen, Get<string>("_currentIp"));

            // An address with no speaker: once its failure is shown, the status bar does not say Connected.
            Dialog.CloseMain(_form);
            Assert.False(CommandLineHandler.ProcessCommandLineArgs(new[] { "-connect:127.0.0.9" }).GetAwaiter().GetResult());
            var failed = Dialog.Answer("Connection Failed", DialogResult.OK);
            Open();
            failed.Wait();
            // For 1.5 seconds after the failure, the status bar must not start with Connected.
            Assert.False(Wait.Until(() => Get<ixteVia.UI.Controls.ScrollingStatusBar>("_statusBar").StatusText.StartsWith("Connected"), 1500));
        }

        [Fact]
        public void C4_MinimizedSwitch_StartsInTray()
        {
            // The tray setting is on, and beforeShow starts the window minimised and off the
            // taskbar.
            ConfigManager.Config.MinimizeToTrayOnStartup = true;
            Assert.False(CommandLineHandler.ProcessCommandLineArgs(new[] { "/minimized" }).GetAwaiter().GetResult());
            Open(f => { f.WindowState = FormWindowState.Minimized; f.ShowInTaskbar = false; });
            Assert.True(Wait.Until(() => Get<NotifyIcon>("_trayIcon").Visible && !Dialog.OnScreen(_form)));
            // The list must still load while the window is in the tray.
            Assert.True(Wait.Until(() => Row(Speaker.Kitchen) != null));

            // Without the switch, the setting alone sends the window to the tray once it is shown.
            Dialog.CloseMain(_form);
            // This second window opens normally, and the setting alone must send it to the tray.
            Open();
            Assert.True(Wait.Until(() => Get<NotifyIcon>("_trayIcon").Visible && !Dialog.OnScreen(_form)));
        }

        [Fact]
        public void C5_SecondCopysArguments_RestoreAndConnect()
        {
            // The pipe server is started here and stopped in finally, so later tests run without
            // it.
            SingleInstanceManager.StartIpcServer();
            try
            {
                Open();
                Assert.True(Wait.Until(() => Row(Speaker.Kitchen) != null));
                UiThread.Run(() => _form.WindowState = FormWindowState.Minimized);
                // The arguments arrive over the pipe; the window must come back from minimised and
                // connect to Kitchen.
                Assert.True(SingleInstanceManager.SendArgsToRunningInstanceAsync(new[] { "-connect:127.0.0.3" }).GetAwaiter().GetResult());
                Assert.True(Wait.Until(() => Get<string>("_currentIp") == Speaker.Kitchen && Get<ListView>("_sourcesList").Items.Count > 0));
                Assert.Equal(FormWindowState.Normal, UiThread.Run(() => _form.WindowState));

                // Arguments longer than one read of the pipe arrive whole.
                var many = Enumerable.Repeat("-minimized", 400).Append("-connect:127.0.0.2").ToArray();
                // 400 minimized switches come before a connect to the living room. Only the
                // connect is checked, through the address the window reaches.
                Assert.True(SingleInstanceManager.SendArgsToRunningInstanceAsync(many).GetAwaiter().GetResult());
                Assert.True(Wait.Until(() => Get<string>("_currentIp") == Speaker.LivingRoom && Get<ListView>("_sourcesList").Items.Count > 0));
            }
            finally
            {
                SingleInstanceManager.StopIpcServer();
            }
        }
    }
}
