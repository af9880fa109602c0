/*
 * A small modal list for choosing an icon by name. The context "source" lists the display names
 * of the embedded source icons (IconResources.DisplayNameMap), which SourceIconHelper resolves;
 * any other context lists the .ico files found under Resources/lib and Resources beside the
 * executable, the two folders the tray icon is loaded from. The first entry, "(Default)", stands
 * for no custom icon and gives a null SelectedIconName.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.Models;

namespace ixteVia.UI
{
    public class IconPickerDialog : Form
    {
        private const string DEFAULT_ENTRY = "(Default)";
        private readonly ListBox _iconList;

        /// <summary>
        /// The chosen icon name, or null when "(Default)" was chosen. Only meaningful after OK.
        /// </summary>
        public string? SelectedIconName { get; private set; }

        public IconPickerDialog(string? currentIcon, string context)
        {
            Text = "Choose Icon";
            Size = new Size(320, 400);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            SelectedIconName = currentIcon;

            _iconList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _iconList.Items.Add(DEFAULT_ENTRY);
            foreach (var name in GetIconNames(context))
                _iconList.Items.Add(name);
            // An unknown current name is still offered, so OK without a change keeps it.
            if (!string.IsNullOrEmpty(currentIcon) && !_iconList.Items.Contains(currentIcon))
                _iconList.Items.Add(currentIcon);
            _iconList.SelectedItem = string.IsNullOrEmpty(currentIcon) ? DEFAULT_ENTRY : currentIcon;
            _iconList.DoubleClick += (s, e) => { if (_iconList.SelectedItem != null) Accept(); };

            var okButton = new Button { Text = "OK", Size = new Size(75, 26), Location = new Point(135, 8) };
            okButton.Click += (s, e) => Accept();
            var cancelButton = new Button { Text = "Cancel", Size = new Size(75, 26), Location = new Point(220, 8), DialogResult = DialogResult.Cancel };
            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 42 };
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Controls.Add(cancelButton);

            Controls.Add(_iconList);
            Controls.Add(buttonPanel);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            ThemeManager.ApplyThemeToForm(this);
        }

        private void Accept()
        {
            var selected = _iconList.SelectedItem as string;
            SelectedIconName = selected == null || selected == DEFAULT_ENTRY ? null : selected;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Names are sorted and listed once each; a missing Resources folder gives an empty list.
        /// </summary>
        private static string[] GetIconNames(string context)
        {
            if (string.Equals(context, "source", StringComparison.OrdinalIgnoreCase))
                return IconResources.DisplayNameMap.Keys.OrderBy(k => k).ToArray();

            var resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            return new[] { Path.Combine(resources, "lib"), resources }
                .Where(Directory.Exists)
                .SelectMany(dir => Directory.GetFiles(dir, "*.ico"))
                .Select(Path.GetFileName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
