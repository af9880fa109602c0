/*
 * A plain list of labelled controls for the settings the code reads and no other window sets:
 * logon start (StartupManager) and the tray options, notifications, global hotkeys and their
 * DuckyScript mappings, the volume step, the log level, window sizing, the about-label animation
 * timings, the custom list header colours and the app data folder. Controls are filled from
 * ConfigManager.Config when the form is built. OK checks the hotkeys and colours, writes every
 * value back, saves, applies the log level, the logon entry and a moved data folder, and then asks
 * the owning DeviceForm to refresh its global hotkeys and taskbar button. Cancel changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.Models;

namespace ixteVia.UI
{
    /// <summary>
    /// Builds the form in one constructor by calling AddCheck, AddNumber, AddText and AddRow, which
    /// append controls to a two-column table in call order, so the order of those calls is the
    /// order on screen. The fields hold the controls for SaveAndCloseAsync, which is the only code
    /// that reads them after construction. Two values are captured at build time, the logon flag
    /// and the folder text shown, and they decide later whether the logon entry or the data folder
    /// is touched at all. The OK click runs CheckEntries first and writes nothing unless it passes.
    /// It then copies every control into the shared ConfigManager.Config object, saves, and only
    /// after that runs the steps that depend on the saved values.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// The six actions that get a hotkey text box, in display order; _hotkeyBoxes is keyed by
        /// these same names, and on save those keys become keys of CustomHotkeyMappings.
        /// </summary>
        private static readonly string[] HotkeyActions = { "VolumeUp", "VolumeDown", "Mute", "PlayPause", "NextTrack", "PreviousTrack" };

        private readonly TableLayoutPanel _table;
        /// <summary>
        /// Logon state read once at construction; OK compares the checkbox against it, so
        /// StartupManager.SetRunOnStartup is called only when the user actually flipped the box.
        /// </summary>
        private readonly bool _wasRunAtLogon;
        private readonly CheckBox _runAtLogon;
        private readonly CheckBox _minimizeOnStartup;
        private readonly CheckBox _alwaysMinimize;
        private readonly CheckBox _firstMinimizeNotice;
        private readonly CheckBox _toasts;
        private readonly CheckBox _globalHotkeys;
        /// <summary>
        /// One text box per entry of HotkeyActions, filled in the constructor and read by both
        /// CheckEntries and SaveAndCloseAsync.
        /// </summary>
        private readonly Dictionary<string, TextBox> _hotkeyBoxes = new Dictionary<string, TextBox>();
        private readonly NumericUpDown _volumeStep;
        private readonly ComboBox _logLevel;
        private readonly CheckBox _autoResize;
        private readonly NumericUpDown _minimumHeight;
        private readonly NumericUpDown _attractInterval;
        private readonly NumericUpDown _shyness;
        private readonly NumericUpDown _popDuration;
        private readonly CheckBox _customHeaders;
        private readonly CheckBox _systemHeaderColors;
        private readonly TextBox _headerTextLight;
        private readonly TextBox _headerBackLight;
        private readonly TextBox _headerTextDark;
        private readonly TextBox _headerBackDark;
        private readonly TextBox _appDataLocation;
        /// <summary>
        /// The folder text first shown, empty when the default folder is in use; OK moves the
        /// folder only when the trimmed box text differs from this value.
        /// </summary>
        private readonly string _currentAppDataLocation;

        public SettingsForm()
        {
            var config = ConfigManager.Config;
            Text = "Settings";
            Size = new Size(540, 680);
            MinimumSize = new Size(440, 400);
            StartPosition = FormStartPosition.CenterParent;

            // Column 0 auto-sizes to the widest label and column 1 takes the rest, so boxes docked
            // Fill stretch with the form; AutoScroll lets the long list scroll when the form is
            // shrunk toward MinimumSize.
            _table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10) };
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Startup and tray
            _wasRunAtLogon = StartupManager.IsSetToRunOnStartup();
            _runAtLogon = AddCheck("Start ixteVia when I log on to Windows", _wasRunAtLogon);
            _minimizeOnStartup = AddCheck("Start minimized to the tray", config.MinimizeToTrayOnStartup);
            _alwaysMinimize = AddCheck("Always minimize to the tray (no taskbar button)", config.AlwaysMinimizeToTray);
            _firstMinimizeNotice = AddCheck("Show a notice the next time the window goes to the tray", config.ShowTrayNotificationOnFirstMinimize);
            _toasts = AddCheck("Show toast notifications", config.EnableToastNotifications);

            // Global hotkeys (DuckyScript, e.g. "CTRL ALT PAGEUP"; empty = none)
            _globalHotkeys = AddCheck("Enable global hotkeys", config.EnableGlobalHotkeys);
            // With no custom mappings stored, the defaults fill the boxes; an action missing from
            // the map shows as an empty box.
            var mappings = config.CustomHotkeyMappings ?? AppConfig.GetDefaultHotkeyMappings();
            foreach (var action in HotkeyActions)
            {
                var box = new TextBox { Dock = DockStyle.Fill, Text = mappings.TryGetValue(action, out var script) ? script : "" };
                _hotkeyBoxes[action] = box;
                AddRow($"Hotkey {action}:", box);
            }

            _volumeStep = AddNumber("Volume step (%):", 1, 25, config.VolumeStepSize);
            // DisplayMember names the Text property of LogLevelItem, so the combo shows each
            // level's name while the item keeps the enum value for saving.
            _logLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Text", Width = 150 };
            foreach (LogLevel level in Enum.GetValues(typeof(LogLevel)))
            {
                var item = new LogLevelItem { Value = level, Text = level.ToString() };
                _logLevel.Items.Add(item);
                // If the stored level matches no enum value, nothing is selected, and
                // SaveAndCloseAsync then leaves MinimumLogLevel as it was.
                if (level == config.MinimumLogLevel) _logLevel.SelectedItem = item;
            }
            AddRow("Log level:", _logLevel);

            // Main window
            _autoResize = AddCheck("Resize the main window to fit its content", config.EnableAutoResize);
            // Because AddNumber clamps, a stored height of 2500 shows as 2000 and is saved as 2000
            // if OK is pressed.
            _minimumHeight = AddNumber("Minimum window height (px):", 0, 2000, config.MinimumFormHeight);
            _attractInterval = AddNumber("Tagline attract interval (ms):", 0, 600000, config.AnimatedSplitLabelAttractIntervalMs);
            _shyness = AddNumber("Tagline shyness (ms):", 0, 60000, config.AnimatedSplitLabelShynessMs);
            _popDuration = AddNumber("Tagline pop duration (ms):", 0, 10000, config.AnimatedSplitLabelPopDurationMs);

            // List headers (Device Management)
            _customHeaders = AddCheck("Custom list header colours", config.EnableCustomListViewHeaders);
            _systemHeaderColors = AddCheck("Use system header colours", config.UseSystemHeaderColors);
            _headerTextLight = AddText("Header text, light (#RRGGBB):", config.ListViewHeaderTextColorLight);
            _headerBackLight = AddText("Header back, light (#RRGGBB):", config.ListViewHeaderBackColorLight);
            _headerTextDark = AddText("Header text, dark (#RRGGBB):", config.ListViewHeaderTextColorDark);
            _headerBackDark = AddText("Header back, dark (#RRGGBB):", config.ListViewHeaderBackColorDark);

            // App data folder (empty = default under LocalApplicationData). It is read from the
            // folder in use, because a moved config.json can hold a null AppDataLocation.
            _currentAppDataLocation = string.Equals(ConfigManager.AppDataDirectory, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppConstants.ConfigDefaults.DEFAULT_APP_DATA_FOLDER_NAME)) ? "" : ConfigManager.AppDataDirectory;
            _appDataLocation = AddText("App data folder (empty = default):", _currentAppDataLocation);
            var browseButton = new Button { Text = "Browse...", AutoSize = true };
            browseButton.Click += (s, e) =>
            {
                // The browser opens at the folder in use, not at the typed text, and the box is
                // overwritten only when the browser itself ends with OK.
                using var dialog = new FolderBrowserDialog { SelectedPath = ConfigManager.AppDataDirectory };
                if (dialog.ShowDialog(this) == DialogResult.OK) _appDataLocation.Text = dialog.SelectedPath;
            };
            // The empty label fills column 0, which puts the button in column 1 directly under the
            // folder box.
            AddRow("", browseButton);

            var okButton = new Button { Text = "OK", Size = new Size(75, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // OK has no DialogResult of its own, so the form closes only when SaveAndCloseAsync
            // sets one; a failed check leaves it open.
            okButton.Click += async (s, e) => await SaveAndCloseAsync(okButton);
            var cancelButton = new Button { Text = "Cancel", Size = new Size(75, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            // The width is taken from the client area now so the two button positions below can be
            // computed; the Right anchor then keeps the buttons at the right edge as the docked
            // panel resizes.
            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
            okButton.Location = new Point(buttonPanel.Width - 170, 9);
            cancelButton.Location = new Point(buttonPanel.Width - 90, 9);
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Controls.Add(cancelButton);

            // Windows Forms docks the last-added control first, so the button panel takes the
            // bottom strip and the Fill table gets the rest.
            Controls.Add(_table);
            Controls.Add(buttonPanel);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            ThemeManager.ApplyThemeToForm(this);
        }

        private void AddRow(string label, Control control)
        {
            // The larger top margin lowers the label so it lines up with the input beside it in
            // column 1.
            _table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) });
            _table.Controls.Add(control);
        }

        private CheckBox AddCheck(string text, bool value)
        {
            var box = new CheckBox { Text = text, Checked = value, AutoSize = true };
            _table.Controls.Add(box);
            // A checkbox carries its own text, so it spans both columns and fills a whole row with
            // no label cell, which keeps the label and control pairs from AddRow aligned.
            _table.SetColumnSpan(box, 2);
            return box;
        }

        /// <summary>
        /// A stored value outside the range is shown clamped, so it cannot break construction.
        /// </summary>
        private NumericUpDown AddNumber(string label, int min, int max, int value)
        {
            // Minimum and Maximum are set before Value in the initializer, so Value is checked
            // against the new range and not the default one; the clamp works as in min 1, max 25,
            // stored 0: Min gives 0, then Max gives 1.
            var box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = 100 };
            AddRow(label, box);
            return box;
        }

        private TextBox AddText(string label, string value)
        {
            // A null stored value shows as an empty box.
            var box = new TextBox { Text = value ?? "", Dock = DockStyle.Fill };
            AddRow(label, box);
            return box;
        }

        /// <summary>
        /// The first invalid entry is reported and focused, and the dialog stays open.
        /// </summary>
        private bool CheckEntries(out string error)
        {
            foreach (var pair in _hotkeyBoxes)
            {
                // Scripts are trimmed here and again on save, so surrounding spaces never make a
                // hotkey invalid or get stored.
                var script = pair.Value.Text.Trim();
                if (script.Length > 0 && !DuckyScriptParser.IsValidHotkey(script))
                {
                    // The message lists at most three of the parser's examples.
                    error = $"The hotkey for {pair.Key} is not valid: '{script}'.\nExamples: {string.Join(", ", DuckyScriptParser.GetExamples().Take(3))}";
                    pair.Value.Focus();
                    return false;
                }
            }
            // The boxes are checked in the order they appear on screen, so the first bad one is
            // the one reported.
            foreach (var box in new[] { _headerTextLight, _headerBackLight, _headerTextDark, _headerBackDark })
            {
                try
                {
                    // An empty text gives Color.Empty instead of throwing, so it is refused too.
                    if (ColorTranslator.FromHtml(box.Text.Trim()).IsEmpty) throw new FormatException();
                }
                catch (Exception)
                {
                    // Catching Exception rather than one type covers whatever FromHtml throws for
                    // bad text as well as the FormatException raised above for empty text.
                    error = $"'{box.Text}' is not a colour. Use the form #RRGGBB.";
                    box.Focus();
                    return false;
                }
            }
            // The out parameter must be assigned on every path, and callers ignore it when the
            // result is true.
            error = "";
            return true;
        }

        private async Task SaveAndCloseAsync(Button okButton)
        {
            // Validation runs before anything is written, so a refused entry leaves
            // ConfigManager.Config unchanged.
            if (!CheckEntries(out var error))
            {
                MessageBox.Show(this, error, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Disabled before the first await so a second click or Enter cannot start another save
            // while this one runs; it is not re-enabled because the form closes at the end of this
            // method.
            okButton.Enabled = false;
            var config = ConfigManager.Config;
            // Taken before the assignment on the next line, because afterwards both values are
            // equal and the change can no longer be detected.
            var trayOnStartupChanged = config.MinimizeToTrayOnStartup != _minimizeOnStartup.Checked;

            config.MinimizeToTrayOnStartup = _minimizeOnStartup.Checked;
            config.AlwaysMinimizeToTray = _alwaysMinimize.Checked;
            config.ShowTrayNotificationOnFirstMinimize = _firstMinimizeNotice.Checked;
            config.EnableToastNotifications = _toasts.Checked;
            config.EnableGlobalHotkeys = _globalHotkeys.Checked;
            // Keys other than the six listed here are kept as they are.
            var mappings = new Dictionary<string, string>(config.CustomHotkeyMappings ?? AppConfig.GetDefaultHotkeyMappings());
            // Trimmed text is written even when empty, so a cleared box keeps its key with an
            // empty mapping instead of removing the key.
            foreach (var pair in _hotkeyBoxes)
                mappings[pair.Key] = pair.Value.Text.Trim();
            // The copy made above replaces the stored map here, so the previous or default
            // dictionary is not edited in place.
            config.CustomHotkeyMappings = mappings;
            config.VolumeStepSize = (int)_volumeStep.Value;
            if (_logLevel.SelectedItem is LogLevelItem levelItem) config.MinimumLogLevel = levelItem.Value;
            config.EnableAutoResize = _autoResize.Checked;
            config.MinimumFormHeight = (int)_minimumHeight.Value;
            config.AnimatedSplitLabelAttractIntervalMs = (int)_attractInterval.Value;
            config.AnimatedSplitLabelShynessMs = (int)_shyness.Value;
            config.AnimatedSplitLabelPopDurationMs = (int)_popDuration.Value;
            config.EnableCustomListViewHeaders = _customHeaders.Checked;
            config.UseSystemHeaderColors = _systemHeaderColors.Checked;
            config.ListViewHeaderTextColorLight = _headerTextLight.Text.Trim();
            config.ListViewHeaderBackColorLight = _headerBackLight.Text.Trim();
            config.ListViewHeaderTextColorDark = _headerTextDark.Text.Trim();
            config.ListViewHeaderBackColorDark = _headerBackDark.Text.Trim();
            // Saved before the steps below, which act on the updated config.
            await ConfigManager.SaveAsync();

            // Pushes the saved level to the logger.
            LoggingService.SetMinimumLogLevel(config.MinimumLogLevel);
            // The logon entry reads MinimizeToTrayOnStartup, so it is written after the config.
            if (_runAtLogon.Checked != _wasRunAtLogon)
                StartupManager.SetRunOnStartup(_runAtLogon.Checked);
            else if (trayOnStartupChanged)
                StartupManager.UpdateStartupEntry();

            // The trimmed text is compared with the value shown at construction, so an unchanged
            // box, even one with stray spaces, does not trigger a move.
            var newLocation = _appDataLocation.Text.Trim();
            if (newLocation != _currentAppDataLocation)
            {
                // An empty box is passed as null, the value for the default folder; on success the
                // log path is refreshed, and on failure the settings saved above stay saved and
                // only a warning is shown.
                if (await ConfigManager.UpdateAppDataLocation(newLocation.Length == 0 ? null : newLocation))
                    LoggingService.UpdateLogPath();
                else
                    MessageBox.Show(this, $"Could not move the app data folder to '{newLocation}'. See the log for details.",
                        "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            LoggingService.Info("SETTINGS", "Settings saved from Settings window");
            // Only an owning DeviceForm is refreshed; a form shown without an owner, or with an
            // owner of another type, skips the hotkey and taskbar refresh.
            if (Owner is DeviceForm mainForm)
            {
                mainForm.RefreshGlobalHotkeys();
                mainForm.UpdateTaskbarIconVisibility();
            }
            // Setting DialogResult closes the modal form and returns OK from ShowDialog.
            DialogResult = DialogResult.OK;
        }
    }
}
