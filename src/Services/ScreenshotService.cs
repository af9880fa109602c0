/*
 * Saves a PNG of a form into the user's Pictures folder and reports it with a message box, logging
 * and returning false instead of throwing on any failure. The name is either supplied by the
 * caller or built from the form's type and title, and a generated name gets a numeric suffix when
 * taken. When a dropdown or context menu is open, or the form is hidden or minimised, pixels are
 * copied from the screen around the form; otherwise the form draws itself into a bitmap.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using ixteVia.UI;

namespace ixteVia.Services
{
    /// <summary>
    /// Enhanced screenshot service with toast notifications and contextual filenames
    /// </summary>
    public static class ScreenshotService
    {
        public static bool CaptureScreenshot(Form form, string? customFilename = null)
        {
            try
            {
                // Get Pictures folder path
                var picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (!Directory.Exists(picturesPath))
                {
                    Directory.CreateDirectory(picturesPath);
                }

                // Generate clean, simple filename without timestamp
                string filename;
                // An empty custom name counts as none, so a contextual name is generated.
                if (!string.IsNullOrEmpty(customFilename))
                {
                    filename = customFilename;
                }
                else
                {
                    filename = GenerateContextualFilename(form);
                }

                // Ensure .png extension
                if (!filename.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    // The extension check ignores case, so "shot.PNG" is kept as is while "shot"
                    // becomes "shot.png".
                    filename += ".png";
                }

                var filepath = Path.Combine(picturesPath, filename);

                // Handle filename conflicts by adding a number
                if (File.Exists(filepath) && string.IsNullOrEmpty(customFilename))
                {
                    // Only generated names are made unique: if ixteVia.png exists, ixteVia_1.png,
                    // ixteVia_2.png and so on are tried until one is free; a caller-supplied name
                    // is used as given.
                    var nameWithoutExt = Path.GetFileNameWithoutExtension(filename);
                    var ext = Path.GetExtension(filename);
                    var counter = 1;

                    do
                    {
                        filename = $"{nameWithoutExt}_{counter}{ext}";
                        filepath = Path.Combine(picturesPath, filename);
                        counter++;
                    } while (File.Exists(filepath));
                }

                // Check for open menus
                bool hasOpenMenus = false;
                // Any open form whose type name contains "DropDown" counts as an open menu.
                foreach (Form openForm in Application.OpenForms)
                {
                    // Check if it's a dropdown form
                    if (openForm.GetType().Name.Contains("DropDown"))
                    {
                        hasOpenMenus = true;
                        break;
                    }
                }

                // Also check for context menus on the form itself (for DeviceForm specifically)
                if (!hasOpenMenus && form is DeviceForm deviceForm)
                {
                    // Only DeviceForm's direct child controls are checked for a visible
                    // ContextMenuStrip.
                    foreach (Control control in deviceForm.Controls)
                    {
                        if (control.ContextMenuStrip?.Visible == true)
                        {
                            hasOpenMenus = true;
                            break;
                        }
                    }
                }

                // Check if form is visible - PrintWindow may not work on hidden forms
                if (hasOpenMenus || !form.Visible || form.WindowState == FormWindowState.Minimized)
                {
                    // Fallback for complex scenarios: Capture screen region around the form
                    // This will capture any open menus, dropdowns, or overlays
                    var screenBounds = form.Bounds;
                    // The region grows by 50 pixels on each side and is clipped to the form's
                    // screen: a 400×300 form gives a 500×400 region unless it meets a screen edge.
                    // A form wholly off that screen leaves an empty region, and creating the
                    // bitmap then fails into the catch.
                    screenBounds.Inflate(50, 50); // Add margin to capture menus that might extend beyond form

                    // Ensure we don't go outside screen bounds
                    var screenArea = Screen.FromControl(form).Bounds;
                    screenBounds.Intersect(screenArea);

                    using (var screenBitmap = new Bitmap(screenBounds.Width, screenBounds.Height))
                    {
                        using (var graphics = Graphics.FromImage(screenBitmap))
                        {
                            // CopyFromScreen takes whatever is on screen, so windows covering the
                            // region appear in the image.
                            graphics.CopyFromScreen(screenBounds.Location, Point.Empty, screenBounds.Size);
                        }
                        screenBitmap.Save(filepath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                else
                {
                    // Standard case: Direct form capture
                    // This is faster and doesn't capture other parts of the screen
                    using (var bitmap = new Bitmap(form.Width, form.Height))
                    {
                        // DrawToBitmap renders the form at its outer size from its own drawing,
                        // without reading screen pixels.
                        form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                        bitmap.Save(filepath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }

                LoggingService.Info("SCREENSHOT", $"Screenshot saved: {filepath}");

                // Show toast notification
                ShowScreenshotToast(filepath);

                // The toast runs only after the file is written and swallows its own errors, so
                // true means the file was saved.
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.Error("SCREENSHOT", "Failed to capture screenshot", ex);
                return false;
            }
        }

        private static void ShowScreenshotToast(string filepath)
        {
            try
            {
                // Show a message box with the saved filename
                var fileName = Path.GetFileName(filepath);
                // MessageBox.Show blocks until the user closes it, so CaptureScreenshot returns
                // only after that.
                MessageBox.Show($"Screenshot saved: {fileName}", "Screenshot Captured",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                // Ignore toast errors - screenshot still saved successfully
            }
        }

        /// <summary>
        /// Generate contextual filename based on form type and state
        /// </summary>
        private static string GenerateContextualFilename(Form form)
        {
            // Matched on the runtime type name, so subclasses fall to the default arm. There a
            // title "Device: A/B" becomes "ixteVia_device-ab": spaces turn into hyphens,
            // characters Windows forbids in file names are removed and the title part is
            // lowercased; an empty title gives "ixteVia_Screenshot".
            var formType = form.GetType().Name;
            var title = form.Text;

            return formType switch
            {
                "DeviceForm" => title.Contains("Now Playing") ? "ixteVia_NowPlaying" :
                               title.Contains("Discovery") ? "ixteVia_Discovery" :
                               "ixteVia",

                "SettingsForm" => "ixteVia_Settings",

                "DeviceManagementForm" => "ixteVia_DeviceManager",

                "SourcesManagementForm" => "ixteVia_SourcesManager",

                "LogForm" => "ixteVia_LogViewer",

                "NetworkDiagnosticsForm" => "ixteVia_NetworkDiagnostics",

                "ApiExplorerForm" => "ixteVia_ApiExplorer",

                "DeviceDumpForm" => "ixteVia_DeviceInfo",

                _ => !string.IsNullOrEmpty(title)
                    ? "ixteVia_" + title.Replace(" ", "-").Replace(":", "").Replace("/", "").Replace("\\", "")
                        .Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "")
                        .Replace("|", "").ToLower()
                    : "ixteVia_Screenshot"
            };
        }
    }
}
