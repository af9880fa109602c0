/*
 * Drives the device window's actions: switching and hiding sources, toggling themes, sizing the
 * window to fit the source list, showing album art with a source-icon fallback, and the system
 * tray. A source switch updates the label first, then sends the command, waits briefly and reloads
 * state through LoadStateAsync. Album art downloads skip URLs held in _failedAlbumArtUrls or equal
 * to _lastSuccessfulAlbumArtUrl, and fall back to ShowSourceIconAsFallback, which reads
 * _currentSourceType. Tray code shares _minimizedToTray, _pollingEnabled and _pollTimer with the
 * form: minimizing stops polling and restoring restarts it. Every image swap into _albumArtPicture
 * assigns the new image before disposing the old one, and work from other threads is marshalled
 * with Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ixteVia.Models;
using ixteVia.Services;
using System.Runtime.InteropServices;

namespace ixteVia.UI
{
    public partial class DeviceForm : Form
    {
        /// <summary>
        /// Switches the device to the given source. The label and tooltip change before the command
        /// is sent, so the user sees the new source at once. If the command throws, LoadStateAsync
        /// is skipped and the label keeps the new name. The error goes to the status bar and to the
        /// log with the source id, type and device IP.
        /// </summary>
        private async Task SelectSource(Source source)
        {
            // Returning quietly without a controller or a source also keeps the catch block from
            // reading properties of a null source when it logs.
            if (_ctrl is null || source is null) return;

            try
            {
                // The display name is looked up in the config rather than read from the source, so
                // the status, label and tooltip all use the same text.
                var friendlyName = ConfigManager.Config.GetSourceFriendlyName(source);
                SetStatus($"Switching to {friendlyName}...");

                // Update the current source display immediately
                if (_currentSourceName.InvokeRequired)
                {
                    // Invoke runs the update synchronously on the UI thread; setting the label
                    // from another thread would cross threads on a WinForms control.
                    _currentSourceName.Invoke(() =>
                    {
                        _currentSourceName.Text = $"{friendlyName} ({source.Type})";
                        _toolTip.SetToolTip(_currentSourceName, $"{friendlyName}\nType: {source.Type}");
                    });
                }
                else
                {
                    _currentSourceName.Text = $"{friendlyName} ({source.Type})";
                    _toolTip.SetToolTip(_currentSourceName, $"{friendlyName}\nType: {source.Type}");
                }

                // Send command and refresh state immediately
                await _ctrl.SetSourceAsync(source.SourceId);
                // A 300 ms pause between the switch command and the state reload gives the device
                // a moment to act on the switch before its state is read back.
                await Task.Delay(AppConstants.UI.SOURCE_SWITCH_DELAY_MS);
                await LoadStateAsync();

                SetStatus($"Switched to {friendlyName}");
            }
            catch (Exception ex)
            {
                // GetUserFriendlyError turns the exception into status text with "source switch"
                // as context; the full exception only goes to the log.
                SetStatus(GetUserFriendlyError(ex, "source switch"));
                LoggingService.Warning("SOURCE_SWITCH", "Error switching source via hotkey", ex,
                    new Dictionary<string, object>
                    {
                        ["SourceId"] = source.SourceId,
                        ["SourceType"] = source.Type,
                        ["DeviceIP"] = _currentIp ?? "Unknown"
                    });
            }
        }

        /// <summary>
        /// Hides the source behind the first selected list item and then reloads the list. It does
        /// nothing when no item is selected or the item's Tag is not a Source.
        /// </summary>
        private async Task HideSelectedSource()
        {
            if (_sourcesList.SelectedItems.Count == 0) return;

            var selectedItem = _sourcesList.SelectedItems[0];
            var source = selectedItem.Tag as Source;

            if (source != null)
            {
                try
                {
                    var friendlyName = ConfigManager.Config.GetSourceFriendlyName(source);
                    // The config change and its description are handed to
                    // ConfigManager.UpdateConfig together; the status is set only if that call
                    // returns without throwing.
                    ConfigManager.UpdateConfig(config =>
                        config.ToggleSourceVisibilityStable(source),
                        $"Source '{friendlyName}' hidden from list");

                    SetStatus($"Source '{friendlyName}' hidden");
                    // The refresh runs after the config update so the rebuilt list reflects it. It
                    // is awaited inside the try, so a refresh failure is logged and reported as a
                    // failed hide.
                    await OnRefreshSourcesClicked(); // Refresh the list to remove the hidden source
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("HIDE_SOURCE", "Error hiding source", ex,
                        new Dictionary<string, object>
                        {
                            ["SourceId"] = source.SourceId,
                            ["SourceType"] = source.Type,
                            ["DeviceIP"] = _currentIp ?? "Unknown"
                        });
                    SetStatus("Failed to hide source");
                }
            }
        }

        /// <summary>
        /// Enables or disables every playback control together: the three named buttons and the
        /// slider directly, then every other Button in _ctrlPanel. The exclusions keep the loop
        /// from setting the named buttons a second time if they also sit in that panel.
        /// </summary>
        private void EnableControlButtons(bool enabled)
        {
            _playPauseBtn.Enabled = enabled;
            _muteBtn.Enabled = enabled;
            _nightModeBtn.Enabled = enabled;
            _volumeSlider.Enabled = enabled;

            foreach (Control control in _ctrlPanel.Controls)
            {
                if (control is Button btn && btn != _playPauseBtn && btn != _muteBtn && btn != _nightModeBtn)
                {
                    btn.Enabled = enabled;
                }
            }
        }

        #region Theme Management

        /// <summary>
        /// Flips between the two themes on click. _isThemeChanging makes a click that arrives while
        /// a change is still running return at once. The finally block clears the flag even if
        /// SetTheme throws. Any theme other than Light switches to Light, so only Light leads to
        /// Dark.
        /// </summary>
        private void OnThemeIconClicked(object? sender, EventArgs e)
        {
            if (_isThemeChanging) return;

            try
            {
                _isThemeChanging = true;

                // Toggle between Light and Dark themes
                var newTheme = ThemeManager.CurrentTheme != AppTheme.Light
                    ? AppTheme.Light
                    : AppTheme.Dark;

                ThemeManager.SetTheme(newTheme);
                SetStatus($"Theme changed to {ThemeManager.CurrentTheme}");
            }
            finally
            {
                _isThemeChanging = false;
            }
        }

        /// <summary>
        /// A right click builds a fresh context menu from CreateContextMenu each time, adds
        /// explicit Light and Dark choices and shows it at the cursor. Unlike the click toggle,
        /// these choices do not update the status text.
        /// </summary>
        private void OnThemeIconMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var contextMenu = CreateContextMenu();
                // Released once closed; BeginInvoke lets a clicked item's handler start first.
                contextMenu.Closed += (_, __) => BeginInvoke(new Action(contextMenu.Dispose));
                contextMenu.Items.Add("Light Theme", null, (_, __) => ThemeManager.SetTheme(AppTheme.Light));
                contextMenu.Items.Add("Dark Theme", null, (_, __) => ThemeManager.SetTheme(AppTheme.Dark));
                contextMenu.Show(Cursor.Position);
            }
        }

        /// <summary>
        /// Opens config.json in the user's local application data folder with whatever program the
        /// shell associates with .json. A missing file shows an information box, and any failure to
        /// start shows its message in an error box.
        /// </summary>
        private void OpenConfigFile()
        {
            try
            {
                var configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ixteVia",
                    "config.json");

                if (File.Exists(configPath))
                {
                    // UseShellExecute must be true to open a document rather than run an
                    // executable; in .NET it defaults to false, and Process.Start would then fail
                    // on a .json path.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = configPath,
                        UseShellExecute = true // This will open with the default text editor
                    });
                    SetStatus("Configuration file opened");
                }
                else
                {
                    MessageBox.Show("Configuration file not found.", "File Not Found",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open configuration file: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps the theme's accent shades onto the link states: normal, pressed, visited and
        /// disabled. The colours are copied at call time, so the method must run again after a
        /// theme change.
        /// </summary>
        private void UpdateLinkColors(LinkLabel linkLabel)
        {
            var themeColors = ThemeManager.CurrentColors;
            linkLabel.LinkColor = themeColors.AccentColor;
            linkLabel.ActiveLinkColor = themeColors.AccentLightColor;
            linkLabel.VisitedLinkColor = themeColors.AccentDarkColor;
            linkLabel.DisabledLinkColor = themeColors.MutedColor;
        }

        #endregion

        #region Dynamic Form Sizing

        /// <summary>
        /// Sizes the window so the source list fits, only while the playback panel is shown and the
        /// source panel is expanded. The source area is 25 plus 36 per source plus 10, clamped to
        /// 100..400, and the form adds 205 + 28 + 50 = 283. For example, 5 sources give 25 + 180 +
        /// 10 = 215, so Height becomes 498. With 0 sources, 35 is raised to 100, giving 383. With
        /// 11 or more sources the area is capped at 400, giving 683.
        /// </summary>
        private void AdjustFormHeightForSources(int visibleSourceCount)
        {
            // Only adjust if we're showing the playback panel
            if (!_playbackPanel.Visible) return;

            // Skip dynamic sizing when Sources panel is collapsed
            if (_isSourcesPanelCollapsed) return;

            // Calculate dynamic source panel height based on visible devices
            int sourceItemHeight = AppConstants.UI.SOURCE_ITEM_HEIGHT; // Height per source item 
            int sourcePanelPadding = 25; // Source panel padding and label space
            int calculatedSourceHeight = sourcePanelPadding + (visibleSourceCount * sourceItemHeight) + 10; // +10 for bottom margin

            // Clamp to reasonable bounds
            calculatedSourceHeight = Math.Max(100, Math.Min(400, calculatedSourceHeight));

            // Calculate required form height based on visible panels
            int baseHeight = 205; // Song info, track info and margins
            int ctrlPanelHeight = 28; // Control panel height
            int totalPadding = 50; // Top, bottom, and spacing padding

            // Setting Height replaces any height the user dragged to; the width is left unchanged.
            int calculatedFormHeight = baseHeight + calculatedSourceHeight + ctrlPanelHeight + totalPadding;

            // Update form height based on visible panels
            Height = calculatedFormHeight;
        }

        /// <summary>
        /// Shows a 40x40 icon for _currentSourceType in place of album art, picked for the dark or
        /// light theme. The picture box is hidden when there is no source type or no icon. All
        /// control changes run on the UI thread, and errors are only logged at debug level and
        /// never reach the caller, which lets the album-art catch blocks call it safely.
        /// </summary>
        private void ShowSourceIconAsFallback()
        {
            try
            {
                // The source type is read once into a local so that the check and the closure use
                // the same value.
                var sourceType = _currentSourceType;
                if (!string.IsNullOrEmpty(sourceType))
                {
                    Action apply = () =>
                    {
                        var sourceIcon = SourceIconHelper.GetSourceIconScaled(sourceType, 40, 40,
                            ThemeManager.CurrentTheme == AppTheme.Dark, null);
                        if (sourceIcon is not null)
                        {
                            if (_albumArtPicture.Image is not null)
                            {
                                // The new image is assigned before the old one is disposed, so the
                                // PictureBox never holds a disposed image when it next paints.
                                var oldImage = _albumArtPicture.Image;
                                _albumArtPicture.Image = sourceIcon;
                                oldImage.Dispose();
                            }
                            else
                            {
                                _albumArtPicture.Image = sourceIcon;
                            }
                            _albumArtPicture.Visible = true;
                            return;
                        }

                        // Icon loading failed, hide album art
                        _albumArtPicture.Visible = false;
                    };

                    // InvokeRequired picks the thread; Invoke blocks until the UI thread has
                    // applied the icon.
                    if (InvokeRequired) Invoke(apply); else apply();
                }
                else if (InvokeRequired)
                {
                    // No source type found, hide album art
                    Invoke(() => _albumArtPicture.Visible = false);
                }
                else
                {
                    _albumArtPicture.Visible = false;
                }
            }
            catch (Exception iconEx)
            {
                LoggingService.Debug("SOURCE_ICON", "Error showing source icon fallback", new Dictionary<string, object>
                {
                    ["Error"] = iconEx.Message
                });
            }
        }

        #endregion

        #region Album Art

        /// <summary>
        /// Downloads album art from a URL and shows it, or shows the source icon instead. URLs that
        /// returned 403 are stored in _failedAlbumArtUrls and later skipped without a request; a
        /// URL equal to _lastSuccessfulAlbumArtUrl returns with no change. A 403 is retried once
        /// with semicolons percent-encoded. An empty body returns and leaves the current picture.
        /// Other HTTP and decode errors fall back to the icon but are not stored, so the URL is
        /// tried again next time.
        /// </summary>
        private async Task LoadAlbumArtAsync(string albumArtUrl)
        {
            try
            {
                if (_failedAlbumArtUrls.Contains(albumArtUrl))
                {
                    LoggingService.Debug("ALBUM_ART", "Skipping previously failed URL", new Dictionary<string, object>
                    {
                        ["URL"] = albumArtUrl
                    });

                    // Show source icon as fallback for previously failed URLs
                    ShowSourceIconAsFallback();
                    return;
                }

                if (_lastSuccessfulAlbumArtUrl == albumArtUrl)
                {
                    LoggingService.Debug("ALBUM_ART", "Album art already loaded for this URL");
                    return;
                }

                LoggingService.Debug("ALBUM_ART", "Starting album art download", new Dictionary<string, object>
                {
                    ["URL"] = albumArtUrl
                });

                // Building the Uri below throws UriFormatException for a malformed or relative
                // URL; that lands in the general catch and shows the source icon.
                var client = HttpClientService.GetGeneralClient();

                // For modern .NET, use URI constructor to handle special characters properly
                var uri = new Uri(albumArtUrl);
                LoggingService.Debug("ALBUM_ART", "Parsed URL components", new Dictionary<string, object>
                {
                    ["OriginalURL"] = albumArtUrl,
                    ["Host"] = uri.Host,
                    ["Port"] = uri.Port,
                    ["AbsolutePath"] = uri.AbsolutePath,
                    ["PathAndQuery"] = uri.PathAndQuery,
                    ["AbsoluteUri"] = uri.AbsoluteUri
                });

                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // The same UPnP/DLNA User-Agent is sent on the retry below, so both requests
                // identify the client the same way.
                request.Headers.Add("User-Agent", "UPnP/1.0 DLNADOC/1.50");

                var response = await client.SendAsync(request);

                // If we get a 403, try encoding semicolons as %3B (common UPnP issue)
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // Only semicolons are encoded: a URL containing a;b is retried with a%3Bb and
                    // every other character is sent as before. The first response is disposed
                    // before the second request, and the retry happens only once; a second 403
                    // goes to the failed-URL branch.
                    LoggingService.Debug("ALBUM_ART", "Got 403, trying with encoded semicolons");

                    // Create a new URL with encoded semicolons
                    var encodedUrl = albumArtUrl.Replace(";", "%3B");
                    LoggingService.Debug("ALBUM_ART", "Trying encoded URL", new Dictionary<string, object>
                    {
                        ["EncodedURL"] = encodedUrl
                    });

                    // Dispose the previous response before creating a new one
                    response.Dispose();

                    // Create a new request with the encoded URL
                    using var encodedRequest = new HttpRequestMessage(HttpMethod.Get, encodedUrl);
                    encodedRequest.Headers.Add("User-Agent", "UPnP/1.0 DLNADOC/1.50");

                    // The retry's response replaces response, so the logging and the 403 check
                    // below see the second answer.
                    response = await client.SendAsync(encodedRequest);
                }
                // The answer in use from here on is disposed when the method ends, on every path.
                using var finalResponse = response;

                // Logs every response and content header as key=value pairs joined by "; ", with
                // multiple values comma-separated.
                LoggingService.Debug("ALBUM_ART", "HTTP response received", new Dictionary<string, object>
                {
                    ["StatusCode"] = (int)response.StatusCode,
                    ["ReasonPhrase"] = response.ReasonPhrase ?? string.Empty,
                    ["Headers"] = string.Join("; ", response.Headers.Select(h => $"{h.Key}={string.Join(",", h.Value)}")),
                    ["ContentHeaders"] = response.Content?.Headers != null
                        ? string.Join("; ", response.Content.Headers.Select(h => $"{h.Key}={string.Join(",", h.Value)}"))
                        : "None"
                });

                // Check for 403 after potential retry
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // The 403 body is logged at debug level, cut to its first 500 characters with
                    // "..." appended when it was longer.
                    var errorBody = response.Content != null ? await response.Content.ReadAsStringAsync() : string.Empty;
                    LoggingService.Debug("ALBUM_ART", "403 Forbidden response body", new Dictionary<string, object>
                    {
                        ["URL"] = albumArtUrl,
                        ["ErrorBody"] = errorBody?.Length > 500 ? errorBody.Substring(0, 500) + "..." : errorBody ?? "(empty)",
                        ["UPnPServer"] = new Uri(albumArtUrl).Host
                    });

                    // This is likely a UPnP/DLNA album art server that's using session-specific URLs
                    LoggingService.Debug("AUDIO", "UPnP album art not accessible", new Dictionary<string, object>
                    {
                        ["Reason"] = "Session-specific URL, only accessible by playing device",
                        ["Server"] = new Uri(albumArtUrl).Host,
                        ["URLFormat"] = "MinimServer/similar format detected"
                    });

                    // Only this 403 path adds to the failed set. Once stored, the URL is answered
                    // by the early skip at the top and is not requested again.
                    _failedAlbumArtUrls.Add(albumArtUrl);

                    // Show source icon as fallback when album art URL fails
                    if (!IsDisposed)
                    {
                        // IsDisposed is checked because the awaited request can finish after the
                        // form has closed, and the fallback would then touch disposed controls.
                        ShowSourceIconAsFallback();
                    }
                    return;
                }

                // Any other non-success status throws HttpRequestException here, which is handled
                // by the first catch; net48 keeps no status on it, so it goes into Data.
                try { response.EnsureSuccessStatusCode(); } catch (HttpRequestException ex) { ex.Data["StatusCode"] = response.StatusCode; throw; }

                // The whole body is read into memory. An empty body returns without changing or
                // hiding the current picture.
                var imageData = response.Content != null ? await response.Content.ReadAsByteArrayAsync() : Array.Empty<byte>();
                if (imageData.Length == 0)
                {
                    LoggingService.Debug("ALBUM_ART", "No image data received");
                    return;
                }

                LoggingService.Debug("ALBUM_ART", "Downloaded album art", new Dictionary<string, object>
                {
                    ["BytesReceived"] = imageData.Length,
                    ["ContentType"] = response.Content?.Headers?.ContentType?.ToString() ?? "Unknown"
                });

                // Image.FromStream throws ArgumentException for data that is not a supported image
                // format; that falls to the general catch and shows the source icon. The stream is
                // left open: the image reads from it for as long as it is shown.
                var imageStream = new MemoryStream(imageData);
                var image = Image.FromStream(imageStream);

                LoggingService.Debug("ALBUM_ART", "Image loaded", new Dictionary<string, object>
                {
                    ["Width"] = image.Width,
                    ["Height"] = image.Height
                });

                if (!IsDisposed && InvokeRequired)
                {
                    Invoke(() =>
                    {
                        // Same swap order as the icon fallback: the new image is assigned, then
                        // the old one is disposed.
                        if (_albumArtPicture.Image is not null)
                        {
                            var oldImage = _albumArtPicture.Image;
                            _albumArtPicture.Image = image;
                            oldImage.Dispose();
                        }
                        else
                        {
                            _albumArtPicture.Image = image;
                        }

                        _albumArtPicture.Visible = true;
                        LoggingService.Debug("ALBUM_ART", "Album art displayed (via Invoke)");
                    });
                }
                else
                {
                    if (_albumArtPicture.Image is not null)
                    {
                        var oldImage = _albumArtPicture.Image;
                        _albumArtPicture.Image = image;
                        oldImage.Dispose();
                    }
                    else
                    {
                        _albumArtPicture.Image = image;
                    }
                    _albumArtPicture.Visible = true;
                    LoggingService.Debug("ALBUM_ART", "Album art displayed (direct)");
                }
            }
            catch (HttpRequestException httpEx)
            {
                // httpEx.StatusCode is null when the request failed before any response arrived,
                // such as a refused connection, and is logged as "Unknown".
                LoggingService.Debug("ALBUM_ART", "HTTP error loading album art", new Dictionary<string, object>
                {
                    ["URL"] = albumArtUrl,
                    ["Error"] = httpEx.Message,
                    ["StatusCode"] = httpEx.StatusCode?.ToString() ?? "Unknown"
                });

                // Show source icon as fallback when album art HTTP request fails
                if (!IsDisposed)
                {
                    ShowSourceIconAsFallback();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Debug("ALBUM_ART", "Failed to load album art", new Dictionary<string, object>
                {
                    ["URL"] = albumArtUrl,
                    ["Error"] = ex.Message,
                    ["ExceptionType"] = ex.GetType().Name
                });

                // Show source icon as fallback when album art loading fails
                if (!IsDisposed)
                {
                    ShowSourceIconAsFallback();
                }
            }
        }

        #endregion

        #region System Tray Functionality

        /// <summary>
        /// Builds the tray icon, hidden at first, and its menu: Restore, Mute, Volume Up and Down
        /// by 5, and Exit. MinimizeToTray shows the icon and RestoreFromTray hides it again. A
        /// configured custom icon is looked for in Resources/lib, then in Resources, and must end
        /// in .ico. Anything else, or a load error, falls back to SetDefaultTrayIcon. Menu items
        /// get Names so UpdateTrayTooltip can find them later by key.
        /// </summary>
        private void SetupSystemTray()
        {
            _trayIcon = new NotifyIcon
            {
                Text = "ixteVia - Devialet Controller",
                Visible = false
            };

            // Check for custom tray icon in configuration
            var customTrayIcon = ConfigManager.Config.CustomTrayIcon;
            if (!string.IsNullOrEmpty(customTrayIcon))
            {
                try
                {
                    var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    var resourcesDirectory = Path.Combine(appDirectory, "Resources");
                    var libDirectory = Path.Combine(resourcesDirectory, "lib");

                    // Get the specific icon filename from the icon name
                    var iconFileName = GetIconFileName(customTrayIcon);
                    var iconPath = Path.Combine(libDirectory, iconFileName);

                    // Fallback to Resources root directory
                    if (!File.Exists(iconPath))
                    {
                        iconPath = Path.Combine(resourcesDirectory, iconFileName);
                    }

                    // The file must both exist and end in .ico, since Icon loads only icon files;
                    // an unmapped name without that extension falls to the default icon.
                    if (File.Exists(iconPath) && iconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    {
                        _trayIcon.Icon = new Icon(iconPath);
                        LoggingService.Info("TRAY", $"Custom tray icon loaded: {customTrayIcon}");
                    }
                    else
                    {
                        SetDefaultTrayIcon();
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("TRAY", $"Failed to load custom tray icon: {customTrayIcon}", ex);
                    SetDefaultTrayIcon();
                }
            }
            else
            {
                SetDefaultTrayIcon();
            }

            // Create context menu
            _trayMenu = new ContextMenuStrip();

            // Apply theme-aware styling to context menu with smaller, cleaner font
            _trayMenu.Font = new Font("Segoe UI", 9F);
            // Colours are copied from the current theme once here, so the tray menu keeps them
            // after a later theme change unless they are set again.
            _trayMenu.BackColor = ThemeManager.CurrentColors.PanelColor;
            _trayMenu.ForeColor = ThemeManager.CurrentColors.ForegroundColor;

            var restoreItem = new ToolStripMenuItem("Restore", null, (s, e) => RestoreFromTray());
            // new Font(restoreItem.Font, FontStyle.Bold) makes a bold copy of the item's font,
            // marking Restore as the same action a double-click performs.
            restoreItem.Font = new Font(restoreItem.Font, FontStyle.Bold);

            _trayMenu.Items.Add(restoreItem);
            _trayMenu.Items.Add(new ToolStripSeparator());

            // Control actions
            var muteItem = new ToolStripMenuItem("Mute", null, async (s, e) => await OnMuteToggle());
            muteItem.Name = "muteItem";
            _trayMenu.Items.Add(muteItem);

            // Volume steps are ±5 through AdjustVolumeFromTray, which clamps the result and
            // catches and logs its own errors.
            var volumeUpItem = new ToolStripMenuItem("Volume Up", null, async (s, e) => await AdjustVolumeFromTray(5));
            volumeUpItem.Name = "volumeUpItem";
            _trayMenu.Items.Add(volumeUpItem);

            var volumeDownItem = new ToolStripMenuItem("Volume Down", null, async (s, e) => await AdjustVolumeFromTray(-5));
            volumeDownItem.Name = "volumeDownItem";
            _trayMenu.Items.Add(volumeDownItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            var exitItem = new ToolStripMenuItem("Exit", null, (s, e) =>
            {
                // Exit clears _minimizedToTray first, so the flag already reads false when Close
                // runs.
                _minimizedToTray = false;
                Close();
            });
            _trayMenu.Items.Add(exitItem);

            _trayIcon.ContextMenuStrip = _trayMenu;

            // Double-click to restore
            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();

            // Update tooltip with current status
            _trayIcon.MouseMove += UpdateTrayTooltip;
        }

        /// <summary>
        /// Uses the form's own icon, reduced to a tray size by ExtractBestIconForSystemTray, or the
        /// stock application icon when the form has none.
        /// </summary>
        private void SetDefaultTrayIcon()
        {
            if (Icon is not null)
            {
                _trayIcon.Icon = ExtractBestIconForSystemTray(Icon);
            }
            else
            {
                _trayIcon.Icon = SystemIcons.Application;
            }
        }

        /// <summary>
        /// Returns a fixed file name for known display names: "Volume Up" gives vUp.ico, and both
        /// Device and Remote give remote.ico. The lookup is case-sensitive, so "speaker" misses and
        /// is returned unchanged. It then fails the .ico check in SetupSystemTray. The dictionary
        /// is rebuilt on every call.
        /// </summary>
        private string GetIconFileName(string iconName)
        {
            var iconFileMap = new Dictionary<string, string>
            {
                ["Speaker"] = "speaker.ico",
                ["Play"] = "play.ico",
                ["Pause"] = "pause.ico",
                ["Stop"] = "Stop.ico",
                ["Hi-Res Audio"] = "HIRezAudio.ico",
                ["Device"] = "remote.ico",
                ["Remote"] = "remote.ico",
                ["Volume Up"] = "vUp.ico",
                ["Volume Down"] = "vDown.ico"
            };

            return iconFileMap.TryGetValue(iconName, out var fileName) ? fileName : iconName;
        }

        /// <summary>
        /// Hides the form to the tray. It is blocked while _startupDelayActive is set; otherwise it
        /// sets _minimizedToTray, stops the poll timer if polling is on, hides the window and its
        /// taskbar button, and shows the tray icon. The first-minimize balloon appears once,
        /// because the config flag is cleared and saved right after it is shown.
        /// </summary>
        private void MinimizeToTray()
        {
            // Prevent auto-minimize during startup delay
            if (_startupDelayActive)
            {
                LoggingService.Debug("UI", "Minimize blocked - startup delay still active");
                return;
            }

            _minimizedToTray = true;

            // RestoreFromTray restarts this timer, but only when a controller is present.
            if (_pollingEnabled)
            {
                _pollTimer.Stop();
            }

            WindowState = FormWindowState.Minimized;
            // Set before Hide: under Mono the change rebuilds the window and shows it again.
            ShowInTaskbar = false;
            Hide();
            _trayIcon.Visible = true;

            if (ConfigManager.Config.ShowTrayNotificationOnFirstMinimize)
            {
                _trayIcon.ShowBalloonTip(2000, "ixteVia", "Application minimized to system tray. Double-click to restore.", ToolTipIcon.Info);
                ConfigManager.Config.ShowTrayNotificationOnFirstMinimize = false;
                ConfigManager.SaveAsync();
            }

            LoggingService.Info("TRAY", "Application minimized to system tray");
        }

        /// <summary>
        /// Reverses MinimizeToTray: it hides the tray icon, shows and activates the window, and
        /// restarts polling only when polling is enabled and a controller exists. The taskbar
        /// button stays off when AlwaysMinimizeToTray is set.
        /// </summary>
        private void RestoreFromTray()
        {
            _minimizedToTray = false;
            _trayIcon.Visible = false;
            ShowInTaskbar = !ConfigManager.Config.AlwaysMinimizeToTray;
            Show();
            // Show runs before WindowState is set to Normal so the window is visible when it
            // leaves the minimized state; Activate then brings it to the front.
            WindowState = FormWindowState.Normal;
            Activate();

            if (_pollingEnabled && _ctrl is not null)
            {
                _pollTimer.Start();
            }

            LoggingService.Info("TRAY", "Application restored from system tray");
        }

        /// <summary>
        /// Returns until both the tray icon and menu exist. With a controller and an IP, the three
        /// control items are enabled and the mute label follows _isMuted. Otherwise the text reads
        /// "No device connected", the items are disabled and the label resets to Mute. The device
        /// name falls back to the IP when none is configured. For example, a device named Kitchen
        /// that is playing, muted, at volume 40 gives "ixteVia - Kitchen" over "Playing (Muted) -
        /// Volume: 40%".
        /// </summary>
        private void UpdateTrayTooltip(object? sender, EventArgs e)
        {
            if (_trayIcon is null || _trayMenu is null)
            {
                return; // Not initialized yet
            }

            if (_ctrl is not null && !string.IsNullOrEmpty(_currentIp))
            {
                var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(_currentIp, _currentIp);
                var playState = _isPlaying ? "Playing" : "Paused";
                var muteState = _isMuted ? " (Muted)" : "";
                var volume = _volumeSlider?.Value ?? 0;

                _trayIcon.Text = $"ixteVia - {deviceName}\n{playState}{muteState} - Volume: {volume}%";

                // Update menu item texts and enabled state
                if (_trayMenu.Items["muteItem"] is ToolStripMenuItem muteItem)
                {
                    muteItem.Enabled = true;
                    muteItem.Text = _isMuted ? "Unmute" : "Mute";
                }

                if (_trayMenu.Items["volumeUpItem"] is ToolStripMenuItem volUpItem)
                {
                    volUpItem.Enabled = true;
                }

                if (_trayMenu.Items["volumeDownItem"] is ToolStripMenuItem volDownItem)
                {
                    volDownItem.Enabled = true;
                }
            }
            else
            {
                _trayIcon.Text = "ixteVia - No device connected";
                if (_trayMenu.Items["muteItem"] is ToolStripMenuItem muteItem)
                {
                    muteItem.Enabled = false;
                    muteItem.Text = "Mute";
                }
                if (_trayMenu.Items["volumeUpItem"] is ToolStripMenuItem volUpItem)
                {
                    volUpItem.Enabled = false;
                }
                if (_trayMenu.Items["volumeDownItem"] is ToolStripMenuItem volDownItem)
                {
                    volDownItem.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Steps the slider value by increment, clamped to 0..100, sends it to the device and shows
        /// a balloon with the new level. For example, 98 + 5 gives 100; at 100, +5 stays at 100,
        /// which equals the current value, so nothing is sent and no balloon appears. The slider is
        /// set before the command, so if the command fails the slider keeps the new value and the
        /// error is only logged.
        /// </summary>
        private async Task AdjustVolumeFromTray(int increment)
        {
            if (_ctrl is null) return;

            try
            {
                var currentVolume = _volumeSlider.Value;
                var newVolume = Math.Max(0, Math.Min(100, currentVolume + increment));

                if (newVolume != currentVolume)
                {
                    _volumeSlider.Value = newVolume;
                    await _ctrl.SetVolumeAsync(newVolume);

                    // Brief balloon tip to show volume change
                    _trayIcon.ShowBalloonTip(VOLUME_RESET_DELAY_MS, "Volume", $"Volume: {newVolume}%", ToolTipIcon.Info);
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("TRAY", "Failed to adjust volume from tray", ex);
            }
        }

        #endregion
    }
}
