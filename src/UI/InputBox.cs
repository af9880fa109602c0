/*
 * A modal one-line text prompt in the current theme. Show returns the entered text when OK (or
 * Enter) closes it and null when Cancel, Escape or the close box does.
 */
using System.Drawing;
using System.Windows.Forms;
using ixteVia.Services;

namespace ixteVia.UI
{
    public static class InputBox
    {
        public static string? Show(string title, string prompt, string defaultValue)
        {
            using (var form = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(360, 110)
            })
            {
                var label = new Label { Text = prompt, Location = new Point(12, 12), Size = new Size(336, 20) };
                var textBox = new TextBox { Text = defaultValue ?? string.Empty, Location = new Point(12, 36), Width = 336 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72), Width = 75 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72), Width = 75 };
                form.Controls.AddRange(new Control[] { label, textBox, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                ThemeManager.ApplyThemeToForm(form);

                return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
            }
        }
    }
}
