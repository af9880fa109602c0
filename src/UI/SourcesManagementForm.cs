/*
 * Lists every source of one speaker with its friendly name, type, hidden flag and custom icon, and
 * lets the user rename a source (SourceFriendlyNames, keyed by source id; an empty name goes back
 * to the default), hide or unhide it (ToggleSourceVisibilityStable) and pick a custom icon
 * (SourceCustomIcons, through IconPickerDialog). Edits are kept in the rows until OK, which writes
 * the ones that differ from the config, saves, and closes with DialogResult.OK; with nothing
 * changed, or on Cancel, the dialog closes with Cancel and the config is untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.Models;
using Consts = ixteVia.Models.AppConstants.SourcesManagementForm;

namespace ixteVia.UI
{
    /// <summary>
    /// Each Source is wrapped in a SourceRow stored in the Tag of its ListViewItem. Rename, hide
    /// toggle and icon pick all edit the row of the selected item and then call UpdateItem, which
    /// redraws the five cells from that row. Rows start from the config values at construction, so
    /// ApplyChangesAsync can compare each row with the config and write only what differs.
    /// Keyboard, double-click and buttons all lead to the same three actions, and each one does
    /// nothing when no item is selected.
    /// </summary>
    public class SourcesManagementForm : Form
    {
        /// <summary>
        /// One row's pending state. Name is null for the default name, Icon null for the default
        /// icon.
        /// </summary>
        private class SourceRow
        {
            /// <summary>
            /// null! suppresses the nullable warning; the only place a row is built sets Source in
            /// its initializer.
            /// </summary>
            public Source Source = null!;
            public string? Name;
            public bool Hidden;
            public string? Icon;
        }

        private readonly ListView _sourcesList;
        /// <summary>
        /// Read only in OnShown.
        /// </summary>
        private readonly bool _autoRename;

        public SourcesManagementForm(List<Source> sources, string ip, string? selectedSourceId = null, bool autoRename = false)
        {
            _autoRename = autoRename;
            var config = ConfigManager.Config;

            Text = $"Sources Management - {config.GetDeviceFriendlyName(ip)} ({ip})";
            Size = new Size(Consts.FORM_DEFAULT_WIDTH, Consts.FORM_DEFAULT_HEIGHT);
            MinimumSize = new Size(Consts.FORM_MIN_WIDTH, Consts.FORM_MIN_HEIGHT);
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview sends key presses to the form's OnKeyDown before the focused control sees
            // them, which is how F2 works whichever control has focus.
            KeyPreview = true;

            var instructionLabel = new Label
            {
                Text = "Rename a source (F2 or double-click), hide or show it in the main window (Space), or give it a custom icon.\nChanges are saved when you press OK.",
                Dock = DockStyle.Top,
                Height = Consts.INSTRUCTION_PANEL_HEIGHT,
                Padding = new Padding(10, 5, 10, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            _sourcesList = new ListView
            {
                View = View.Details,
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            _sourcesList.Columns.Add("Name", 220);
            _sourcesList.Columns.Add("Type", 140);
            _sourcesList.Columns.Add("Visible", 70);
            _sourcesList.Columns.Add("Icon", 160);
            _sourcesList.Columns.Add("Source ID", 260);
            foreach (var source in sources)
            {
                // A missing key gives null, the row's marker for the default name or icon;
                // SetOrRemove later turns that null into a removal.
                var row = new SourceRow
                {
                    Source = source,
                    Name = config.SourceFriendlyNames.TryGetValue(source.SourceId, out var n) ? n : null,
                    Hidden = config.IsSourceHiddenStable(source),
                    Icon = config.SourceCustomIcons.TryGetValue(source.SourceId, out var i) ? i : null
                };
                // Five empty strings create all five subitems up front, so UpdateItem can index
                // SubItems[0] to [4] without adding any.
                var item = new ListViewItem(new string[5]) { Tag = row };
                UpdateItem(item);
                _sourcesList.Items.Add(item);
            }
            // The requested source is preselected, else the first one.
            var selected = _sourcesList.Items.Cast<ListViewItem>().FirstOrDefault(i => ((SourceRow)i.Tag).Source.SourceId == selectedSourceId)
                ?? _sourcesList.Items.Cast<ListViewItem>().FirstOrDefault();
            if (selected != null) selected.Selected = true;
            // Double-click renames; it does not toggle visibility.
            _sourcesList.DoubleClick += (s, e) => RenameSelected();

            var renameButton = new Button { Text = "Rename...", Size = new Size(90, 26), Location = new Point(10, 12) };
            renameButton.Click += (s, e) => RenameSelected();
            var hideButton = new Button { Text = "Hide / Show", Size = new Size(90, 26), Location = new Point(105, 12) };
            hideButton.Click += (s, e) => ToggleHiddenSelected();
            var iconButton = new Button { Text = "Icon...", Size = new Size(90, 26), Location = new Point(200, 12) };
            iconButton.Click += (s, e) => PickIconSelected();
            var okButton = new Button { Text = "OK", Size = new Size(75, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            okButton.Click += async (s, e) =>
            {
                okButton.Enabled = false;
                // When no row differed, ApplyChangesAsync returns false and the dialog closes with
                // Cancel even though OK was pressed, so DialogResult.OK is returned only after a
                // save.
                DialogResult = await ApplyChangesAsync() ? DialogResult.OK : DialogResult.Cancel;
            };
            var cancelButton = new Button { Text = "Cancel", Size = new Size(75, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            // The width is taken from the client area so the OK and Cancel positions can be
            // computed; the Right anchor keeps them at the edge afterwards.
            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = Consts.BUTTON_PANEL_HEIGHT, Width = ClientSize.Width };
            okButton.Location = new Point(buttonPanel.Width - 170, 12);
            cancelButton.Location = new Point(buttonPanel.Width - 90, 12);
            buttonPanel.Controls.AddRange(new Control[] { renameButton, hideButton, iconButton, okButton, cancelButton });

            // Docking starts from the last-added control, so the button panel takes the bottom,
            // the label the top, and the list fills what remains.
            Controls.Add(_sourcesList);
            Controls.Add(instructionLabel);
            Controls.Add(buttonPanel);
            // No AcceptButton is set, so Enter does not press OK.
            CancelButton = cancelButton;

            ThemeManager.ApplyThemeToForm(this);
        }

        /// <summary>
        /// With autoRename the rename prompt opens for the preselected source once the dialog is
        /// on screen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus goes to the list so Space works at once, because OnKeyDown handles Space only
            // while the list is focused.
            _sourcesList.Focus();
            // A preselected item far down the list is scrolled into view.
            _sourcesList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.EnsureVisible();
            if (_autoRename) RenameSelected();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Setting Handled stops the key from also reaching the focused control after the form
            // has acted on it.
            if (e.KeyCode == Keys.F2) { RenameSelected(); e.Handled = true; }
            else if (e.KeyCode == Keys.Space && _sourcesList.Focused) { ToggleHiddenSelected(); e.Handled = true; }
        }

        /// <summary>
        /// The first selected item or null; with MultiSelect off there is at most one.
        /// </summary>
        private ListViewItem? SelectedItem => _sourcesList.SelectedItems.Count > 0 ? _sourcesList.SelectedItems[0] : null;

        private static void UpdateItem(ListViewItem item)
        {
            var row = (SourceRow)item.Tag;
            // Null shows the source's default friendly name, the same value RenameSelected turns
            // back into null.
            item.SubItems[0].Text = row.Name ?? row.Source.GetDefaultFriendlyName();
            item.SubItems[1].Text = row.Source.Type;
            item.SubItems[2].Text = row.Hidden ? "Hidden" : "Visible";
            item.SubItems[3].Text = row.Icon ?? "(Default)";
            item.SubItems[4].Text = row.Source.SourceId;
        }

        private void RenameSelected()
        {
            var item = SelectedItem;
            if (item == null) return;
            var row = (SourceRow)item.Tag;
            var input = InputBox.Show("Rename Source",
                $"Enter a new name for this {row.Source.Type} source (leave empty for the default name):",
                row.Name ?? row.Source.GetDefaultFriendlyName());
            // Null means the prompt was cancelled, and the row keeps its pending name.
            if (input == null) return;
            input = input.Trim();
            // If the default is "HDMI 1" and the user enters "  HDMI 1 ", trimming gives "HDMI 1",
            // which equals the default, so the row stores null and OK removes the entry instead of
            // saving a copy of the default.
            row.Name = input.Length == 0 || input == row.Source.GetDefaultFriendlyName() ? null : input;
            UpdateItem(item);
        }

        private void ToggleHiddenSelected()
        {
            var item = SelectedItem;
            if (item == null) return;
            var row = (SourceRow)item.Tag;
            // Only the pending flag flips; the config's hidden state is changed in
            // ApplyChangesAsync.
            row.Hidden = !row.Hidden;
            UpdateItem(item);
        }

        private void PickIconSelected()
        {
            var item = SelectedItem;
            if (item == null) return;
            var row = (SourceRow)item.Tag;
            // The pending icon, not the saved one, is preselected, so several picks before OK
            // build on each other.
            using var picker = new IconPickerDialog(row.Icon, "source");
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // SelectedIconName is null when the default entry was chosen, which clears the row's
            // custom icon.
            row.Icon = picker.SelectedIconName;
            UpdateItem(item);
        }

        /// <summary>
        /// Writes the rows that differ from the config and saves. Returns whether anything changed.
        /// </summary>
        private async Task<bool> ApplyChangesAsync()
        {
            var config = ConfigManager.Config;
            var changed = false;
            foreach (ListViewItem item in _sourcesList.Items)
            {
                var row = (SourceRow)item.Tag;
                var id = row.Source.SourceId;
                // The non-short-circuit |= runs both calls for every row and keeps changed true
                // once any call reports a difference.
                changed |= SetOrRemove(config.SourceFriendlyNames, id, row.Name);
                changed |= SetOrRemove(config.SourceCustomIcons, id, row.Icon);
                // Visibility can only be toggled, so the toggle runs only when the stored state
                // differs from the row, and one flip makes them match.
                if (config.IsSourceHiddenStable(row.Source) != row.Hidden)
                {
                    config.ToggleSourceVisibilityStable(row.Source);
                    changed = true;
                }
            }
            if (changed)
            {
                // Nothing is saved or logged when no row differs.
                await ConfigManager.SaveAsync();
                LoggingService.Info("SOURCES", "Source settings updated from Sources Management");
            }
            return changed;
        }

        private static bool SetOrRemove(Dictionary<string, string> map, string key, string? value)
        {
            // Removing an absent key returns false, so a default name or icon that was never
            // stored counts as no change.
            if (value == null) return map.Remove(key);
            // An equal stored value counts as no change; the comparison is ordinal, so a change in
            // letter case alone is written.
            if (map.TryGetValue(key, out var old) && old == value) return false;
            map[key] = value;
            // Returns true both for a new key and for a replaced value.
            return true;
        }
    }
}
