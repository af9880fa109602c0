/*
 * Main window, second half (G9-G14, G18-G22): each test opens DeviceForm as Program does, lets it
 * connect to its favourite stand-in when it needs a speaker, and drives the handlers the buttons,
 * menus and messages call. A dialog the handler opens is answered from a background watcher, the
 * way a user would click it, while the handler waits for it on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// Each test opens its own window through Open and closes it in a finally block, because
    /// config, favourites and open forms are shared by every test in the process.
    /// </summary>
    public class MainWindowExtrasTests
    {
        /// <summary>
        /// This volume path is under the systems namespace. Volume reads the speaker through it,
        /// and two tests post a starting level to it before the window opens.
        /// </summary>
        private const string VolumePath = "systems/current/sources/current/soundControl/volume";

        /// <summary>
        /// Opens the window on both saved speakers; with an address, makes it the favourite so the
        /// window connects to it, else leaves none.
        /// </summary>
        private static DeviceForm Open(string connectTo = null)
        {
            // The names are set on every open, so texts such as the tray tooltip's "Living Room"
            // do not depend on earlier tests. Clearing the hidden list keeps both rows shown.
            ConfigManager.Config.SetDeviceFriendlyName(Speaker.LivingRoom, "Living Room");
            ConfigManager.Config.SetDeviceFriendlyName(Speaker.Kitchen, "Kitchen");
            ConfigManager.Config.HiddenDevices.Clear();
            // A new list is assigned instead of editing the old one, leaving exactly zero or one
            // favourite for the window to connect to.
            ConfigManager.Config.FavoriteDevices = connectTo == null ? new List<string>() : new List<string> { connectTo };
            // Theme setup, construction and Show all run on the UI thread, where the form's handle
            // and message loop live.
            var form = UiThread.Run(() => { ThemeManager.Initialize(); var f = new DeviceForm(); f.Show(); return f; });
            if (connectTo != null)
                Assert.True(Wait.Until(() => form.Field<string>("_currentIp") == connectTo && form.Field<Panel>("_playbackPanel").Visible, 15000));
            return form;
        }

        /// <summary>Closes the window, and leaves a fresh empty favourites list for windows other tests closed early.</summary>
        private static void Close(DeviceForm form)
        {
            Dialog.CloseMain(form);
            ConfigManager.Config.FavoriteDevices = new List<string>();
        }

        /// <summary>The text of the toasts on screen; read on the UI thread.</summary>
        private static string Toast() =>
            string.Join("|", Application.OpenForms.OfType<ToastForm>().Where(t => t.Visible).Select(t => t.Controls[0].Text));

        /// <summary>The saved config.json; null while a save is still writing it.</summary>
        private static JObject Saved()
        {
            // Any failure gives null, whether the file is locked, missing or not yet whole JSON,
            // so callers that poll treat it as not ready yet.
            try { return JObject.Parse(File.ReadAllText(ConfigManager.ConfigFilePath)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// This reads the volume the speaker itself reports, not the window's slider.
        /// </summary>
        private static int Volume(string ip) => (int)Speaker.Get(ip, VolumePath)["volume"];

        [Fact]
        public void BluetoothPairing_Confirmed_MakesSpeakerDiscoverable()
        {
            // The restart leaves Bluetooth advertising off, as the next line checks, so the later
            // true can only come from the pairing handler.
            Speaker.Post(Speaker.Kitchen, "systems/current/restart");
            Assert.False((bool)Speaker.Get(Speaker.Kitchen, "systems/current/bluetooth")["advertising"]);
            var form = Open(Speaker.Kitchen);
            try
            {
                // Both answers are registered before the handler runs: Yes for the confirmation,
                // then OK for the pairing dialog, whose title carries the speaker's name.
                var confirm = Dialog.Answer("Enable Bluetooth Pairing?", DialogResult.Yes);
                var done = Dialog.Answer("Bluetooth Pairing Mode - Kitchen", DialogResult.OK);
                // The handler runs and is awaited on the UI thread while the background watchers
                // click its two dialogs.
                form.Await("OnBluetoothPairing");
                Task.WaitAll(confirm, done);
                Assert.True((bool)Speaker.Get(Speaker.Kitchen, "systems/current/bluetooth")["advertising"]);
            }
            finally { Close(form); }
        }

        [Fact]
        public void ShutdownThenRestart_FromListMenu_ChangesSpeakerPower()
        {
            // No favourite is set, so these list actions run without a connection and take the
            // address directly.
            var form = Open();
            try
            {
                var ask = Dialog.Answer("Shutdown Device", DialogResult.Yes);
                var told = Dialog.Answer("Device Shutdown", DialogResult.OK);
                form.Await("ShutdownDevice", Speaker.Kitchen);
                Task.WaitAll(ask, told);
                // The speaker reports shutdown as standby, and the restart below brings it back to
                // on.
                Assert.Equal("standby", (string)Speaker.Get(Speaker.Kitchen, "devices/current")["powerState"]);

                ask = Dialog.Answer("Restart Device", DialogResult.Yes);
                told = Dialog.Answer("Device Restart", DialogResult.OK);
                form.Await("RestartDevice", Speaker.Kitchen);
                Task.WaitAll(ask, told);
                Assert.Equal("on", (string)Speaker.Get(Speaker.Kitchen, "devices/current")["powerState"]);
            }
            finally { Close(form); }
        }

        [Fact]
        public void Connected_ShowsAlbumArtOfCurrentTrack()
        {
            // The stand-in serves its cover art as 8x8 pictures, unlike the 40x40 source icons.
            var spotify = Speaker.Get(Speaker.LivingRoom, "groups/current/sources")["sources"].First(s => (string)s["type"] == "spotifyconnect");
            // Starting playback on that source gives a current track that has cover art.
            Speaker.Post(Speaker.LivingRoom, $"groups/current/sources/{spotify["sourceId"]}/playback/play");
            var form = Open(Speaker.LivingRoom);
            try
            {
                // The pattern binds art for the checks that follow; while Image is null, the width
                // check is false and the wait goes on.
                Assert.True(Wait.Until(() => form.Field<PictureBox>("_albumArtPicture") is var art && art.Visible && art.Image?.Width == 8));
            }
            finally { Close(form); }
        }

        [Fact]
        public void ThemeButton_ClickAndRightClickMenu_SwitchAndSaveTheme()
        {
            var form = Open();
            try
            {
                // The theme not in use before the click is the one the click must switch to.
                var before = UiThread.Run(() => ThemeManager.CurrentTheme);
                var other = before == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
                var button = form.Field<ToolStripButton>("_themeButton");
                UiThread.Run(() => button.PerformClick());
                // The click must both store the theme in config and repaint the form with that
                // theme's background colour.
                Assert.Equal(other, ConfigManager.Config.Theme);
                Assert.Equal(ThemeManager.CurrentColors.BackgroundColor, UiThread.Run(() => form.BackColor));

                // A right click opens a menu naming both themes; choosing one applies it.
                UiThread.Run(() => button.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)));
                // Menu items are named after a theme followed by " Theme", for example "Dark
                // Theme". Choosing the theme that was in use before the click brings it back.
                var item = UiThread.Run(() => OpenMenuItem($"{before} Theme"));
                Assert.NotNull(item);
                UiThread.Run(() => item.PerformClick());
                Assert.Equal(before, ConfigManager.Config.Theme);
                Assert.Equal(ThemeManager.CurrentColors.BackgroundColor, UiThread.Run(() => form.BackColor));
            }
            finally { Close(form); }
        }

        /// <summary>An item of a context menu open on screen (the runtime keeps every tool strip in a list).</summary>
        private static ToolStripItem OpenMenuItem(string text)
        {
            // toolstrips is a private static list of weak references. Collected strips have a null
            // Target, and OfType drops them.
            var strips = (List<WeakReference>)typeof(ToolStripManager)
                .GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Only visible context menus are searched, and the first item whose text matches
            // exactly is returned.
            return strips.Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible)
                .SelectMany(m => m.Items.Cast<ToolStripItem>()).FirstOrDefault(i => i.Text == text);
        }

        [Fact]
        public void Tray_MinimizeMenuTooltipRestoreExit_ActOnSpeakerAndWindow()
        {
            // Starting at 40 means one press of the tray's volume-up item must reach the 45
            // checked below.
            Speaker.Post(Speaker.LivingRoom, VolumePath, "{\"volume\": 40}");
            // Mute is read under the groups namespace; the tray's mute item must flip it.
            var muted = (string)Speaker.Get(Speaker.LivingRoom, "groups/current/sources/current")["muteState"] == "muted";
            var form = Open(Speaker.LivingRoom);
            try
            {
                var menu = form.Field<ContextMenuStrip>("_trayMenu");
                var tray = form.Field<NotifyIcon>("_trayIcon");
                // The start-up delay must be over and the slider must show 40 before the tray is
                // used.
                Assert.True(Wait.Until(() => !form.Field<bool>("_startupDelayActive") && form.Field<TrackBar>("_volumeSlider").Value == 40));
                // This icon click opens a context menu, and the test takes its "Minimize to Tray"
                // item.
                UiThread.Run(() => form.Call("OnSourcesManagerIconClick", form.Field<Label>("_sourcesManagerIcon"), EventArgs.Empty));
                UiThread.Run(() => OpenMenuItem("Minimize to Tray").PerformClick());
                // Being in the tray means the window is off screen and the tray icon is shown.
                Assert.True(UiThread.Run(() => !Dialog.OnScreen(form) && tray.Visible));

                // Tray menu items are looked up by Name, so renaming volumeUpItem or muteItem
                // breaks these lines.
                UiThread.Run(() => menu.Items["volumeUpItem"].PerformClick());
                Assert.True(Wait.Until(() => Volume(Speaker.LivingRoom) == 45));
                UiThread.Run(() => menu.Items["muteItem"].PerformClick());
                Assert.True(Wait.Until(() => form.Field<bool>("_isMuted") != muted));
                Assert.Equal(!muted, (string)Speaker.Get(Speaker.LivingRoom, "groups/current/sources/current")["muteState"] == "muted");

                // The tooltip is rebuilt on demand. Its first line holds the program name and the
                // speaker's name, and a later line holds the volume.
                UiThread.Run(() => form.Call("UpdateTrayTooltip", form, EventArgs.Empty));
                Assert.StartsWith("ixteVia - Living Room\n", tray.Text);
                Assert.Contains("Volume: 45%", tray.Text);

                // The tray menu's first item restores the window and hides the icon; its last item
                // exits, which disposes the form.
                UiThread.Run(() => menu.Items[0].PerformClick());
                Assert.True(UiThread.Run(() => form.Visible && !tray.Visible));
                UiThread.Run(() => menu.Items.Cast<ToolStripItem>().Last().PerformClick());
                Assert.True(UiThread.Run(() => form.IsDisposed));
            }
            finally { Close(form); }
        }

        [Fact]
        public void GlobalHotkey_VolumeUp_RaisesSpeakerVolumeAndShowsToast()
        {
            // Both hotkey flags and the default mappings are set before Open, so the window builds
            // its GlobalHotkeyManager while starting up.
            ConfigManager.Config.EnableGlobalHotkeys = true;
            ConfigManager.Config.RegisterGlobalHotkeys = true;
            ConfigManager.Config.CustomHotkeyMappings = AppConfig.GetDefaultHotkeyMappings();
            Speaker.Post(Speaker.LivingRoom, VolumePath, "{\"volume\": 30}");
            var form = Open(Speaker.LivingRoom);
            try
            {
                Assert.True(Wait.Until(() => form.Field<GlobalHotkeyManager>("_globalHotkeyManager") != null && form.Field<TrackBar>("_volumeSlider").Value == 30));
                // The id registered for VolumeUp is read from the manager's private map, so the
                // message below carries that same id.
                var id = form.Field<GlobalHotkeyManager>("_globalHotkeyManager").Field<Dictionary<string, int>>("_functionToId")["VolumeUp"];

                // Windows posts WM_HOTKEY with the registered id to the window the hotkey belongs to.
                UiThread.Run(() =>
                {
                    // WndProc is protected, so the hand-built message is delivered by reflection
                    // on the UI thread; no real key press is needed.
                    var message = Message.Create(form.Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
                    typeof(DeviceForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { message });
                });
                // From 30, one press gives 31, and the toast must show that new level.
                Assert.True(Wait.Until(() => Volume(Speaker.LivingRoom) == 31));
                Assert.True(Wait.Until(() => Toast().Contains("Volume: 31%")));
            }
            finally
            {
                Close(form);
                // Both flags are turned off again so later windows do not register hotkeys.
                ConfigManager.Config.EnableGlobalHotkeys = ConfigManager.Config.RegisterGlobalHotkeys = false;
            }
        }

        [Fact]
        public void SettingsButton_SavesEditsAndRefreshesHotkeysAndTaskbar()
        {
            ConfigManager.Config.EnableGlobalHotkeys = false;
            ConfigManager.Config.RegisterGlobalHotkeys = true;
            ConfigManager.Config.AlwaysMinimizeToTray = false;
            // The step is whichever of 7 or 8 differs from the current value, so the saved file
            // can only hold it if the edit went through.
            var step = ConfigManager.Config.VolumeStepSize == 7 ? 8 : 7;
            var form = Open();
            try
            {
                // The settings dialog is modal, so its edits run in a background task. The task
                // waits for the dialog, then sets the fields and presses OK on the UI thread.
                var edit = Task.Run(() =>
                {
                    SettingsForm settings = null;
                    Assert.True(Wait.Until(() => (settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault()) != null));
                    UiThread.Run(() =>
                    {
                        settings.Field<NumericUpDown>("_volumeStep").Value = step;
                        settings.Field<CheckBox>("_globalHotkeys").Checked = true;
                        settings.Field<CheckBox>("_alwaysMinimize").Checked = true;
                        ((Button)settings.AcceptButton).PerformClick();
                    });
                });
                // The click holds the UI thread inside the modal dialog until the task above
                // accepts it.
                UiThread.Run(() => form.Field<ToolStripButton>("_settingsButton").PerformClick());
                edit.Wait();

                // The values are read back from config.json on disk; the test expects the edits to
                // be there as soon as the dialog returns.
                var saved = Saved();
                Assert.Equal(step, (int)saved["VolumeStepSize"]);
                Assert.True((bool)saved["EnableGlobalHotkeys"]);
                // Turning hotkeys on must create the hotkey manager, and always minimising to the
                // tray must take the window off the taskbar.
                Assert.NotNull(form.Field<GlobalHotkeyManager>("_globalHotkeyManager"));
                Assert.False(UiThread.Run(() => form.ShowInTaskbar));
            }
            finally
            {
                Close(form);
                ConfigManager.Config.EnableGlobalHotkeys = ConfigManager.Config.RegisterGlobalHotkeys = ConfigManager.Config.AlwaysMinimizeToTray = false;
            }
        }

        [Fact]
        public void ApiExplorer_SendsRequestAndShowsJson()
        {
            var form = Open(Speaker.LivingRoom);
            try
            {
                // The explorer is modal too. This task types the volume path, sends it, waits for
                // a response starting with 200, closes the window and returns the shown text.
                var explorer = Task.Run(() =>
                {
                    ApiExplorerForm window = null;
                    string shown = null;
                    Wait.Until(() => (window = Application.OpenForms.OfType<ApiExplorerForm>().FirstOrDefault()) != null);
                    UiThread.Run(() => { window.Field<ComboBox>("_pathBox").Text = VolumePath; window.Field<Button>("_sendButton").PerformClick(); });
                    Wait.Until(() => (shown = window.Field<TextBox>("_responseBox").Text).StartsWith("200"));
                    UiThread.Run(() => window.Close());
                    return shown;
                });
                UiThread.Run(() => form.Call("OnApiExplorerClicked", form, EventArgs.Empty));
                // The response must contain the speaker's present volume in indented JSON, for
                // example "volume": 40.
                Assert.Contains($"\"volume\": {Volume(Speaker.LivingRoom)}", explorer.Result);
            }
            finally { Close(form); }
        }

        [Fact]
        public void CaptureScreenshot_SavesPictureAndShowsToast()
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Screenshots are counted before and after in the user's Pictures folder, and a
            // missing folder counts as zero.
            var before = Directory.Exists(pictures) ? Directory.GetFiles(pictures, "ixteVia*.png").Length : 0;
            var form = Open();
            try
            {
                // The capture's confirmation is answered OK, and a toast must also report the
                // saved file.
                var told = Dialog.Answer("Screenshot Captured", DialogResult.OK);
                UiThread.Run(() => form.Call("CaptureScreenshot"));
                told.Wait();
                Assert.Equal(before + 1, Directory.GetFiles(pictures, "ixteVia*.png").Length);
                Assert.Contains("Screenshot saved", UiThread.Run(Toast));
            }
            finally { Close(form); }
        }

        [Fact]
        public void AboutPanel_TaglineHover_RevealsSavesAndToasts()
        {
            // With no discovered taglines stored, the first hover counts as a new discovery.
            ConfigManager.Config.DiscoveredTaglines = null;
            var form = Open();
            try
            {
                var about = form.Field<Panel>("_aboutPanel");
                // The about panel holds exactly one AnimatedSplitLabel, found by walking every
                // nested control.
                var tagline = UiThread.Run(() => Descendants(about).OfType<AnimatedSplitLabel>().Single());
                Assert.NotNull(form.Field<PictureBox>("_aboutIconPictureBox").Image);
                UiThread.Run(() => tagline.Call("OnMouseEnter", EventArgs.Empty));

                Assert.True(Wait.Until(() => Toast().Contains("NEW DISCOVERY")));
                Assert.Single(ConfigManager.Config.DiscoveredTaglines);
                // The toast must name the tagline's centre text that was just revealed.
                Assert.Contains(UiThread.Run(() => tagline.CenterText), UiThread.Run(Toast));
                // The save runs in the background, so the file is polled until it holds exactly
                // one tagline.
                Assert.True(Wait.Until(() => Saved()?["DiscoveredTaglines"] is JArray { Count: 1 }));
                // With no linger the pop relaxes as soon as the mouse leaves, and with no dwell it pops again as soon as it enters.
                UiThread.Run(() => { tagline.Shyness = 0; tagline.LingeringDuration = 0; tagline.Call("OnMouseLeave", EventArgs.Empty); });
                // _state is private and is compared by its name: Idle after the mouse leaves,
                // Popped after it enters again.
                Assert.True(Wait.Until(() => tagline.Field<object>("_state").ToString() == "Idle"));
                UiThread.Run(() => tagline.Call("OnMouseEnter", EventArgs.Empty));
                Assert.True(Wait.Until(() => tagline.Field<object>("_state").ToString() == "Popped"));
            }
            finally { Close(form); }
        }

        /// <summary>
        /// Gives every control under the parent, depth first, with each control listed before its
        /// own children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
}
