/*
 * Applies one snapshot of speaker state to the window and lets the user change the active source.
 * UpdateUIFromState is the entry point: it sets the playback buttons, volume slider and "now
 * playing" text, then calls UpdateMuteButton, GetAudioQualityDisplayText and UpdateSourcesList,
 * and shows either cover art or an icon for the source. The form keeps several fields across calls
 * (_isPlaying, _isMuted, _currentSourceType, _sourceIconsList), so each call reacts to what the
 * previous one left behind. UpdateSourcesList either refreshes the existing rows in place or
 * rebuilds the rows and icons, and each row's Tag holds its Source. SwitchToSelectedSource reads
 * that Tag, sends the switch command and then reloads state. All of this sets Windows Forms
 * controls directly, so it must run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;

namespace ixteVia.UI
{
    /// <summary>
    /// Main window for controlling a Devialet speaker.
    /// Handles playback control, volume, sources, and display of now playing information.
    /// </summary>
    public partial class DeviceForm : Form
    {
        /// <summary>
        /// Updates all UI elements based on the current state from the Devialet speaker.
        /// Manages UI visibility states of the sources panel and album art.
        /// </summary>
        /// <param name="status">Current source state containing source info, playback state, and metadata</param>
        /// <param name="volume">Current speaker volume level (0-100)</param>
        /// <param name="sources">List of available sources from the speaker</param>
        void UpdateUIFromState(CurrentSourceState status, int volume, List<Source> sources)
        {
            // The whole update is wrapped so that a failure anywhere in it is logged with the
            // device IP and thread id, and no exception reaches the caller. Controls set before
            // the failing step keep their new values and the later ones keep their old values, so
            // one bad snapshot can leave the window partly updated.
            try
            {
                // Log initial state with comprehensive context
                LoggingService.Debug("UI", "UpdateUIFromState called",
                    new Dictionary<string, object>
                    {
                        ["TotalSources"] = sources.Count,
                        ["DeviceIP"] = _currentIp ?? "Unknown",
                        ["CurrentSourcesPanelVisible"] = _sourcesPanel.Visible,
                        ["CurrentSourcesManagerVisible"] = _sourcesManagerIcon.Visible,
                        ["PlaybackPanelVisible"] = _playbackPanel.Visible,
                        ["ThreadId"] = Thread.CurrentThread.ManagedThreadId,
                        ["IsMainThread"] = !this.InvokeRequired,
                        ["PlayingState"] = status.PlayingState,
                        ["CurrentSourceId"] = status.Source?.SourceId ?? "(none)",
                        ["CurrentSourceType"] = status.Source?.Type ?? "(none)",
                        ["HasMetadata"] = status.Metadata != null,
                        ["PeerDeviceName"] = status.PeerDeviceName ?? "(none)",
                        ["IsBluetooth"] = status.Source?.Type?.ToLowerInvariant() == "bluetooth"
                    });

                // Log metadata details if available (DEBUG level)
                if (status.Metadata != null)
                {
                    // Missing metadata fields are logged as placeholder text or 0, so this
                    // dictionary never holds nulls.
                    LoggingService.Debug("NOW_PLAYING_UI", "Now playing metadata in UI",
                        new Dictionary<string, object>
                        {
                            ["Title"] = status.Metadata?.Title ?? "(no title)",
                            ["Artist"] = status.Metadata?.Artist ?? "(no artist)",
                            ["Album"] = status.Metadata?.Album ?? "(no album)",
                            ["Duration"] = status.Metadata?.Duration ?? 0,
                            ["Position"] = status.Metadata?.Position ?? 0
                        });
                }

                // Save previous playing state to detect changes
                var wasPlaying = _isPlaying;

                // Update playing state
                _isPlaying = status.PlayingState == "playing";
                // Only the exact string "playing" counts as playing. Paused, stopped, an unknown
                // value or a different letter case all show the Play label. wasPlaying is read
                // before _isPlaying is overwritten so that the title logic below can detect a
                // change.
                _playPauseBtn.Text = _isPlaying ? "⏸ Pause" : "▶ Play";

                // Update playback control buttons (Previous/Next track)
                // Buttons are enabled/disabled based on device capabilities
                _prevBtn.Enabled = status.CanPrevious;
                // Previous and Next follow the capability flags in the snapshot, so on a source
                // that cannot skip tracks both buttons stay disabled on every poll.
                _nextBtn.Enabled = status.CanNext;

                // A null AvailableOperations list is logged as an empty string instead of throwing
                // inside string.Join.
                LoggingService.Debug("PLAYBACK_CONTROLS",
                    "Updated button states",
                    new Dictionary<string, object>
                    {
                        ["AvailableOperations"] = string.Join(",", status.AvailableOperations ?? new List<string>()),
                        ["CanPrevious"] = status.CanPrevious,
                        ["CanNext"] = status.CanNext,
                        ["PrevBtnEnabled"] = _prevBtn.Enabled,
                        ["NextBtnEnabled"] = _nextBtn.Enabled
                    });

                // Update window title when playback state changes
                if (wasPlaying != _isPlaying)
                {
                    // The title is refreshed only when the playing flag flips, for example from
                    // playing to paused, and not on every snapshot.
                    UpdateWindowTitle();
                }

                // Update volume slider (only if not currently being changed by user)
                if (!_isSettingVolume)
                {
                    // Skipped while _isSettingVolume is set, so a poll that arrives mid-drag does
                    // not pull the slider back to the old level. The clamp keeps the value within
                    // 0 to 100: 120 becomes 100 and -5 becomes 0.
                    _volumeSlider.Value = Math.Max(0, Math.Min(100, volume));
                }

                // Only the exact string "muted" counts as muted. The volume passed here is the raw
                // unclamped value, and it only picks the speaker glyph.
                UpdateMuteButton(status.MuteState == "muted", volume);

                // Update metadata label - extract from consolidated Metadata
                var title = status.Metadata?.Title;
                var artist = status.Metadata?.Artist;
                var album = status.Metadata?.Album;

                // The title alone decides whether anything is shown. With no title the label shows
                // a dash, even when artist and album are known.
                if (string.IsNullOrEmpty(title))
                {
                    _nowPlayingLabel.Text = "Now Playing: –";
                }
                else
                {
                    // Parts are appended only when present. Artist "A", title "T" and album "B"
                    // give "Now Playing: A - T (B)"; with no artist or album the result is just
                    // "Now Playing: T".
                    var displayText = "Now Playing: ";
                    if (!string.IsNullOrEmpty(artist))
                    {
                        displayText += artist + " - ";
                    }
                    displayText += title;
                    if (!string.IsNullOrEmpty(album))
                    {
                        displayText += " (" + album + ")";
                    }
                    _nowPlayingLabel.Text = displayText;
                }

                // Update source info - extract from consolidated Source structure
                _currentSourceType = status.Source?.Type;

                // Try to load album art from URL first if available, otherwise show source icon
                // Album art is loaded from URL from device status
                var coverArtUrl = status.Metadata?.CoverArtUrl;
                // A cover art URL always wins over the source icon. When one is present, this
                // method leaves the picture to LoadAlbumArtAsync and does not touch it here.
                if (!string.IsNullOrEmpty(coverArtUrl))
                {
                    LoggingService.Debug("ALBUM_ART", "Loading album art", 
                        new Dictionary<string, object> 
                        { 
                            ["URL"] = coverArtUrl,
                            ["CoverArtDataPresent"] = status.Metadata?.CoverArtDataPresent ?? false
                        });
                    LoadAlbumArtAsync(coverArtUrl);
                }
                else
                {
                    // No album art available - show source icon instead
                    LoggingService.Debug("ALBUM_ART", "No album art URL available, showing source icon", null);
                    
                    // Uses the source type stored just above. The id is passed along so the icon
                    // helper can return a per-source custom icon before falling back to the
                    // generic icon for the type.
                    var sourceType = _currentSourceType;
                    var sourceId = status.Source?.SourceId;
                    if (!string.IsNullOrEmpty(sourceType))
                    {
                        // 40x40 pixels, in the dark or light variant chosen by the current theme.
                        var sourceIcon = SourceIconHelper.GetSourceIconScaled(
                            sourceType, 
                            40, 
                            40, 
                            ThemeManager.CurrentTheme == AppTheme.Dark,
                            sourceId); // Pass sourceId to check for custom icons
                        if (sourceIcon != null)
                        {
                            // Dispose old image if present
                            if (_albumArtPicture.Image != null)
                            {
                                // The new icon is assigned before the old image is disposed, so
                                // the PictureBox never holds a disposed image in between.
                                var oldImage = _albumArtPicture.Image;
                                _albumArtPicture.Image = sourceIcon;
                                oldImage.Dispose();
                            }
                            else
                            {
                                _albumArtPicture.Image = sourceIcon;
                            }
                            _albumArtPicture.Visible = true;
                            
                            // The id is coalesced to "none" for the log and to an empty string for
                            // the lookup, so neither receives a null id.
                            LoggingService.Debug("SOURCE_ICON", "Showing source icon as album art fallback",
                                new Dictionary<string, object>
                                {
                                    ["SourceType"] = sourceType,
                                    ["SourceId"] = sourceId ?? "none",
                                    ["HasCustomIcon"] = ConfigManager.Config.SourceCustomIcons.ContainsKey(sourceId ?? "")
                                });
                        }
                        else
                        {
                            // Hidden rather than cleared: the previous image stays in the control
                            // but is not shown.
                            _albumArtPicture.Visible = false;
                        }
                    }
                    else
                    {
                        // Without a source type there is nothing to pick an icon from, so the
                        // picture is hidden.
                        _albumArtPicture.Visible = false;
                    }
                }

                // Update sources panel - prioritize friendly name from device sources list
                // Device name comes from device status response, so use it for UI display
                var currentSourceObj = sources.FirstOrDefault(s => s.SourceId == (status.Source?.SourceId));
                // The name from the device's own source list takes priority. If the snapshot has
                // no source, or its id is not in that list, a temporary Source built from the
                // snapshot asks the config for a friendly name, with empty strings in place of a
                // null id or type.
                var currentSourceName = currentSourceObj?.Name 
                    ?? ConfigManager.Config.GetSourceFriendlyName(new Source 
                    { 
                        SourceId = status.Source?.SourceId ?? "", 
                        Type = status.Source?.Type ?? "", 
                        DeviceId = status.Source?.DeviceId 
                    });
                
                // For Bluetooth, include Bluetooth icon/indicator in display with peer device name
                if (!string.IsNullOrEmpty(status.PeerDeviceName) && _currentSourceType?.ToLowerInvariant() == "bluetooth")
                {
                    // Show: "Name (bluetooth) • Peer: DeviceName"
                    _currentSourceName.Text = string.IsNullOrEmpty(currentSourceName) 
                        ? $"Bluetooth ({_currentSourceType}) • Peer: {status.PeerDeviceName}" 
                        : $"{currentSourceName} ({_currentSourceType}) • Peer: {status.PeerDeviceName}";
                    
                    // Update tooltip to show full information
                    _toolTip.SetToolTip(_currentSourceName,
                        $"{currentSourceName ?? "Bluetooth"}\nType: {_currentSourceType}\nPeer Device: {status.PeerDeviceName}");
                }
                else
                {
                    // Reached unless a peer name is present and the type is "bluetooth" in any
                    // letter case. Name "Living room" with type "optical" gives "Living room
                    // (optical)", a missing type gives just the name, and a missing name gives a
                    // dash.
                    _currentSourceName.Text = string.IsNullOrEmpty(currentSourceName) ? "–" :
                        !string.IsNullOrEmpty(_currentSourceType) ? currentSourceName + " (" + _currentSourceType + ")" : currentSourceName;
                    
                    // Update tooltip with current source name and type
                    _toolTip.SetToolTip(_currentSourceName, 
                        string.IsNullOrEmpty(_currentSourceType) 
                            ? (currentSourceName ?? "None") 
                            : $"{currentSourceName ?? "None"}\nType: {_currentSourceType}");
                }

                // Filter out hidden sources from display
                var visibleSources = sources.Where(s => !ConfigManager.Config.IsSourceHidden(s.SourceId)).ToList();

                // Log source filtering state
                var currentSourceId = status.Source?.SourceId;
                // Hidden sources are only counted here. WillShowSourcesPanel follows the
                // unfiltered list, just as the branch below does.
                LoggingService.Debug("UI", "Processing sources visibility",
                    new Dictionary<string, object>
                    {
                        ["TotalSourcesFromDevice"] = sources.Count,
                        ["VisibleSources"] = visibleSources.Count,
                        ["HiddenSources"] = sources.Count - visibleSources.Count,
                        ["CurrentSourceId"] = currentSourceId ?? "None",
                        ["WillShowSourcesPanel"] = sources.Count > 0
                    });

                // Update tray tooltip if minimized (while we have fresh state)
                if (_minimizedToTray)
                {
                    // The tray tooltip is rebuilt only while the window sits in the tray, using
                    // the state just applied.
                    UpdateTrayTooltip(null, EventArgs.Empty);
                }

                // Visibility depends on the unfiltered list. If every source is hidden, the panel
                // still shows and UpdateSourcesList puts its "no visible sources" placeholder row
                // in it.
                if (sources.Any())
                {
                    _sourcesPanel.Visible = true;
                    _sourcesManagerIcon.Visible = true;
                    UpdateSourcesList(visibleSources, currentSourceId);
                    
                    // Ensure expanded panel height is correct (but don't expand if collapsed)
                    if (!_isSourcesPanelCollapsed)
                    {
                        // The height is recomputed only when the panel is expanded, so a collapsed
                        // panel keeps its collapsed height.
                        _sourcesPanel.Height = CalculateExpandedSourcesPanelHeight();
                    }
                    
                    PositionSourcesPanel();
                    
                    // Adjust form height after layout updates to remove empty space
                    // Use BeginInvoke to ensure layout is complete before adjusting
                    this.BeginInvoke(new Action(() =>
                    {
                        // BeginInvoke queues the height adjustment on the message loop, so it runs
                        // after the layout changes made in this call have been processed. The
                        // rebuild path of UpdateSourcesList queues its own adjustment too, so one
                        // snapshot can trigger two.
                        AdjustFormHeightAfterCollapse();
                    }));
                }
                else
                {
                    // The manage icon is hidden along with the panel when the device reports no
                    // sources at all.
                    _sourcesPanel.Visible = false;
                    _sourcesManagerIcon.Visible = false;
                }

                // Update device info - show device name instead of IP, and add audio quality if available
                var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(_currentIp ?? string.Empty, _currentIp ?? "Unknown");
                
                // The device name comes from the config entry for the current IP and falls back to
                // the IP itself, or "Unknown" when there is no IP. Quality text is appended only
                // when it carries real information, for example "Kitchen • 44.1kHz/16bit | FLAC".
                var qualityText = GetAudioQualityDisplayText(status);
                if (!string.IsNullOrEmpty(qualityText) && qualityText != "Unknown")
                {
                    _connectedDeviceName.Text = deviceName + " • " + qualityText;
                    _toolTip.SetToolTip(_connectedDeviceName, "Device: " + deviceName + "\nQuality: " + qualityText);
                }
                else
                {
                    _connectedDeviceName.Text = deviceName;
                    _toolTip.SetToolTip(_connectedDeviceName, "Device: " + deviceName);
                }
                
                LoggingService.Debug("UI", "UpdateUIFromState completed",
                    new Dictionary<string, object>
                    {
                        ["SourcesPanelVisible"] = _sourcesPanel.Visible,
                        ["SourcesManagerVisible"] = _sourcesManagerIcon.Visible,
                        ["SourcesListItemCount"] = _sourcesList.Items.Count,
                        ["DeviceName"] = deviceName
                    });
            }
            catch (Exception ex)
            {
                // sources is null-checked here, but a null list would already have thrown at the
                // first log call.
                LoggingService.LogException(ex, "UPDATE_UI", "Error updating UI from state",
                    new Dictionary<string, object>
                    {
                        ["DeviceIP"] = _currentIp ?? "Unknown",
                        ["SourcesCount"] = sources?.Count ?? 0,
                        ["ThreadId"] = Thread.CurrentThread.ManagedThreadId
                    });
            }
        }

        /// <summary>
        /// Converts device audio properties into user-friendly text for display, including sample rate, bit depth and codec information.
        /// </summary>
        /// <param name="status">CurrentSourceState object containing audio properties</param>
        /// <returns>Formatted audio description string or "Unknown" if no valid audio information is available</returns>
        string GetAudioQualityDisplayText(CurrentSourceState status)
        {
            // Three descriptions are tried in order: live StreamInfo, then the AudioQuality
            // summary, then ready-made QualityDisplayText. The literal "Unknown" means none
            // applied, and UpdateUIFromState treats it as having no quality text.
            try
            {
                // Priority: Show actual stream info if available
                if (status?.StreamInfo != null)
                {
                    // A missing sample rate or bit depth defaults to 44100 and 16, so a present
                    // StreamInfo always produces text. 96000 and 24 give "96.0kHz/24bit", and the
                    // defaults give "44.1kHz/16bit". F1 formats with the current culture, so some
                    // locales show a decimal comma.
                    var sampleRate = status.StreamInfo.SampleRate ?? 44100;
                    var bitDepth = status.StreamInfo.BitDepth ?? 16;
                    var codec = status.StreamInfo.Codec;
                    var kHz = sampleRate / 1000.0;
                    var text = $"{kHz:F1}kHz/{bitDepth}bit";
                    if (!string.IsNullOrEmpty(codec))
                    {
                        text += $" | {codec}";
                    }
                    return text;
                }
                
                // Fallback: Show AudioQuality info
                if (status?.AudioQuality != null)
                {
                    var kHz = status.AudioQuality.SampleRate / 1000.0;
                    var text = $"{kHz:F1}kHz/{status.AudioQuality.BitDepth}bit";
                    // Hi-Res is checked first, so a stream flagged both Hi-Res and lossless only
                    // shows "(Hi-Res)".
                    if (status.AudioQuality.IsHighRes)
                    {
                        text += " (Hi-Res)";
                    }
                    else if (status.AudioQuality.IsLossless)
                    {
                        text += " (Lossless)";
                    }
                    if (!string.IsNullOrEmpty(status.AudioQuality.Codec))
                    {
                        text += $" | {status.AudioQuality.Codec}";
                    }
                    return text;
                }
                
                // Last fallback: Use QualityDisplayText if available
                var qualityText = status?.QualityDisplayText;
                // Device-supplied text is accepted unless it is empty or already the literal
                // "Unknown".
                if (!string.IsNullOrEmpty(qualityText) && qualityText != "Unknown")
                {
                    return qualityText;
                }
                
                return "Unknown";
            }
            catch (Exception ex)
            {
                // Any error is logged at debug level only and returned as "Unknown", so the device
                // label simply omits quality.
                LoggingService.Debug("AUDIO_QUALITY", "Error getting audio quality display text",
                    new Dictionary<string, object> { ["Error"] = ex.Message });
                return "Unknown";
            }
        }

        /// <summary>
        /// Updates the visual state and tooltip of the mute button to match the current mute state.
        /// </summary>
        /// <param name="isMuted">Whether audio output is currently muted</param>
        /// <param name="volumeLevel">Current volume level used to pick the speaker icon when unmuted</param>
        void UpdateMuteButton(bool isMuted, int volumeLevel = 50)
        {
            // The flag is stored before the branch, so _isMuted stays correct on both the
            // early-return muted path and the unmuted path.
            _isMuted = isMuted;
            if (isMuted)
            {
                _muteBtn.Text = "🔇";
                _muteBtn.BackColor = Color.FromArgb(220, 53, 69); // Red when muted
                _muteBtn.ForeColor = Color.White;
                UpdateMuteTooltip(true);
                return;
            }

            // Change icon based on volume level when unmuted
            _muteBtn.Text = volumeLevel > 66 ? "🔊" : (volumeLevel > 33 ? "🔉" : "🔈");
            // The colours are reset to the theme here because the muted branch overwrote them with
            // red and white.
            _muteBtn.BackColor = ThemeManager.CurrentColors.PanelColor;
            _muteBtn.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
            UpdateMuteTooltip(false);
        }

        /// <summary>
        /// Refreshes the sources list display, updating icons, selection state, and sorting sources by type and friendly name.
        /// </summary>
        /// <param name="sources">List of sources to display</param>
        /// <param name="currentSourceId">Identifier of the currently active source for highlighting</param>
        void UpdateSourcesList(List<Source> sources, string? currentSourceId)
        {
            // Takes one of two paths. If the set of source ids is unchanged, icons exist and rows
            // exist, only the text, marker and highlight are updated in place. Otherwise all rows
            // and the ImageList are rebuilt.
            try
            {
                LoggingService.Debug("SOURCES", "UpdateSourcesList called",
                    new Dictionary<string, object>
                    {
                        ["SourcesCount"] = sources.Count,
                        ["CurrentSourceId"] = currentSourceId ?? "None",
                        ["ListViewItemCount"] = _sourcesList.Items.Count,
                        ["SourcesPanelVisible"] = _sourcesPanel.Visible
                    });

                // Determine if we need to update the list
                // Force update if sources changed or if we have no items
                var existingSourceIds = new HashSet<string>(
                    _sourcesList.Items.Cast<ListViewItem>()
                        .Where(item => item.Tag is Source)
                        .Select(item => ((Source)item.Tag!).SourceId)
                );
                // Ids are compared as sets, so duplicate ids collapse and order does not count. A
                // renamed source or a reordered list keeps the in-place path, and the new names
                // are written in place. The placeholder row has no Source tag, so it adds no id.
                var newSourceIds = new HashSet<string>(sources.Select(s => s.SourceId));

                var sourcesChanged = !existingSourceIds.SetEquals(newSourceIds);
                var needsIconRebuild = _sourceIconsList == null || _sourceIconsList.Images.Count == 0;
                // With an empty incoming list and the placeholder row already shown, all three
                // checks are false and the fast path leaves the placeholder as it is.
                var isFirstLoad = _sourcesList.Items.Count == 0 && sources.Count > 0;

                // Log decision for UI state change issues
                LoggingService.Debug("UPDATE_SOURCES_LIST", "Checking if sources changed",
                    new Dictionary<string, object>
                    {
                        ["SourcesChanged"] = sourcesChanged,
                        ["NeedsIconRebuild"] = needsIconRebuild,
                        ["IsFirstLoad"] = isFirstLoad,
                        ["CurrentSourceCount"] = existingSourceIds.Count,
                        ["NewSourceCount"] = newSourceIds.Count,
                        ["IconsCount"] = _sourceIconsList?.Images.Count ?? 0
                    });

                // BeginUpdate and EndUpdate in try/finally suspend repainting during the loop and
                // resume it even if an update throws.
                if (!sourcesChanged && !needsIconRebuild && !isFirstLoad)
                {
                    _sourcesList.BeginUpdate();
                    try
                    {
                        // Simply update selection and highlight without rebuilding
                        int index = 1;
                        // Rows keep the order of the last rebuild. The counter advances only for
                        // rows tagged with a Source, so the first nine get "1." to "9." prefixes
                        // and the tenth onward are unnumbered.
                        foreach (ListViewItem item in _sourcesList.Items)
                        {
                            if (item.Tag is Source source)
                            {
                                bool isCurrent = source.SourceId == currentSourceId;
                                var playIcon = isCurrent ? "▶" : "";
                                var friendlyName = ConfigManager.Config.GetSourceFriendlyName(source);
                                
                                if (index <= 9)
                                {
                                    friendlyName = $"{index}. {friendlyName}";
                                }

                                // Update text only if it changed
                                if (item.SubItems[1].Text != friendlyName)
                                    item.SubItems[1].Text = friendlyName;
                                // Each cell is compared before assigning, so an unchanged snapshot
                                // rewrites no cell text.
                                if (item.SubItems[2].Text != playIcon)
                                    item.SubItems[2].Text = playIcon;
                                index++;

                                // Highlight current + force redraw if needed
                                if (isCurrent)
                                {
                                    if (ThemeManager.CurrentTheme == AppTheme.Dark)
                                    {
                                        // Dark mode: bright blue background with light text
                                        item.BackColor = Color.FromArgb(66, 136, 194);
                                        item.ForeColor = Color.FromArgb(230, 230, 230);
                                    }
                                    else
                                    {
                                        // Light mode: light blue tint with dark blue text
                                        item.BackColor = Color.FromArgb(230, 244, 255);
                                        item.ForeColor = Color.FromArgb(0, 90, 158); // Dark blue text
                                    }
                                    
                                    // The bold font is derived from the row's own current font,
                                    // once: a row already bold keeps its font.
                                    if (!item.Font.Bold) item.Font = new Font(item.Font, FontStyle.Bold);

                                    // Make play indicator color stand out
                                    if (item.SubItems.Count > 2)
                                        item.SubItems[2].ForeColor = Color.FromArgb(0, 200, 0); // Green
                                }
                                else
                                {
                                    // A row that was highlighted before gets the list's
                                    // background, its type colour and the list font back, so
                                    // exactly one row stays highlighted.
                                    item.BackColor = _sourcesList.BackColor; // Always use theme BackColor
                                    item.ForeColor = SourceColorHelper.GetSourceTypeColor(source.Type);
                                    item.Font = _sourcesList.Font;
                                    
                                    // Reset play indicator color to match item text color
                                    if (item.SubItems.Count > 2)
                                        item.SubItems[2].ForeColor = item.ForeColor;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Repainting resumes here whether the in-place loop finished or threw.
                        _sourcesList.EndUpdate();
                    }

                    return;
                }

                // Rebuild path. All rows are cleared first, so every exit below starts from an
                // empty list.
                _sourcesList.BeginUpdate();
                try
                {
                    _sourcesList.Items.Clear();

                    // Entries with blank ids are dropped. Such ids were still counted in the set
                    // compared above, so the shown rows can differ from that set.
                    var updatedSources = sources.Where(s => !string.IsNullOrWhiteSpace(s.SourceId)).ToList();

                    if (updatedSources.Count == 0)
                    {
                        // The placeholder row has no Tag. It is ignored by the fast path and by
                        // SwitchToSelectedSource.
                        var emptyItem = new ListViewItem(["", "No visible sources - Use ☰ to manage"])
                        {
                            ForeColor = SystemColors.GrayText,
                            Font = new Font(this.Font, FontStyle.Italic)
                        };
                        _sourcesList.Items.Add(emptyItem);
                        // Returning inside try still runs EndUpdate. It skips the height
                        // adjustment queued at the end and leaves the old ImageList as it was.
                        return;
                    }

                    // Reset ListView SmallImageList reference BEFORE disposing old one
                    // This prevents "object in use" errors from GDI+ when disposing images still referenced
                    // First, detach the ImageList (set to null) to release all references
                    _sourcesList.SmallImageList = null;
                    
                    // Explicitly dispose all images in old ImageList first before disposing the ImageList itself
                    if (_sourceIconsList != null)
                    {
                        // The ImageList was detached from the ListView just above, so its images
                        // are disposed first and the list itself after them.
                        foreach (Image? icon in _sourceIconsList.Images)
                        {
                            icon?.Dispose();
                        }
                        _sourceIconsList.Dispose();
                    }
                    
                    // Images added to an ImageList are drawn at its ImageSize, which is 32x32 here
                    // at 32-bit depth with transparency.
                    _sourceIconsList = new ImageList
                    {
                        ImageSize = new Size(AppConstants.UI.SOURCE_ICON_SIZE, AppConstants.UI.SOURCE_ICON_SIZE),  // Bigger icons for better visibility
                        ColorDepth = ColorDepth.Depth32Bit,
                        TransparentColor = Color.Transparent
                    };

                    var isDarkMode = ThemeManager.CurrentTheme == AppTheme.Dark;

                    // Pre-load all icons with sorting to group by type
                    foreach (var source in updatedSources.OrderBy(s => s.Type).ThenBy(s => ConfigManager.Config.GetSourceFriendlyName(s)))
                    {
                        // Sorting by type and then by friendly name matches the population loop
                        // below, so icons and rows follow the same order. The custom icon name is
                        // read only for logging; the icon helper receives the id and resolves it
                        // itself.
                        var customIcon = ConfigManager.Config.SourceCustomIcons.GetValueOrDefault(source.SourceId);
                        LoggingService.Debug("SOURCE_LIST_ICON", "Getting icon for source",
                            new Dictionary<string, object>
                            {
                                ["SourceId"] = source.SourceId,
                                ["SourceType"] = source.Type,
                                ["HasCustomIcon"] = !string.IsNullOrEmpty(customIcon),
                                ["CustomIconName"] = customIcon ?? "(none)"
                            });

                        // Icons are keyed by SourceId, which lets rows find their icon by key
                        // instead of by position.
                        var icon = SourceIconHelper.GetSourceIconScaled(source.Type, AppConstants.UI.SOURCE_ICON_SIZE, AppConstants.UI.SOURCE_ICON_SIZE, isDarkMode, source.SourceId);
                        var imageKey = source.SourceId;

                        LoggingService.Debug("SOURCE_ICON_DEBUG", "Icon retrieval result",
                            new Dictionary<string, object>
                            {
                                ["SourceType"] = source.Type,
                                ["SourceId"] = source.SourceId,
                                ["IconFound"] = icon != null,
                                ["IsDarkMode"] = isDarkMode
                            });

                        if (icon != null)
                        {
                            _sourceIconsList.Images.Add(imageKey, icon);
                            LoggingService.Debug("SOURCE_LIST_ICON", "Icon added to ImageList",
                                new Dictionary<string, object>
                                {
                                    ["ImageKey"] = imageKey,
                                    ["IconSize"] = $"{icon.Width}x{icon.Height}",
                                    ["ImagesCount"] = _sourceIconsList.Images.Count
                                });
                        }
                        else
                        {
                            // Fallback if no icon is available
                            imageKey = "default";
                            // The shared "default" image is created at most once per rebuild: a
                            // grey 16x16 square outline centred in the 32x32 tile. Every source
                            // without an icon points to it.
                            if (!_sourceIconsList.Images.ContainsKey(imageKey))
                            {
                                var defaultIcon = new Bitmap(AppConstants.UI.SOURCE_ICON_SIZE, AppConstants.UI.SOURCE_ICON_SIZE);
                                using (var g = Graphics.FromImage(defaultIcon))
                                {
                                    g.Clear(Color.Transparent);
                                    using (var pen = new Pen(Color.Gray, 2))
                                    {
                                        g.DrawRectangle(pen, 8, 8, 16, 16);
                                    }
                                }
                                _sourceIconsList.Images.Add(imageKey, defaultIcon);
                            }
                            LoggingService.Warning("SOURCE_LIST_ICON", $"No icon found for {source.Type}, using default");
                        }
                    }

                    LoggingService.Debug("SOURCE_LIST_ICON", "ImageList populated",
                        new Dictionary<string, object>
                        {
                            ["ImageCount"] = _sourceIconsList.Images.Count,
                            ["ImageKeys"] = string.Join(", ", _sourceIconsList.Images.Keys.Cast<string>())
                        });

                    // The ImageList is attached only after it is fully populated, before any row
                    // that names an image key is added.
                    _sourcesList.SmallImageList = _sourceIconsList;

                    // Now populate ListView with sorted sources (same order as the icons above)
                    int index = 1;
                    // Same ordering as the icon loop. The friendly name is looked up again for
                    // each row here.
                    foreach (var source in updatedSources.OrderBy(s => s.Type).ThenBy(s => ConfigManager.Config.GetSourceFriendlyName(s)))
                    {
                        var friendlyName = ConfigManager.Config.GetSourceFriendlyName(source);
                        if (index <= 9)
                        {
                            friendlyName = $"{index}. {friendlyName}";
                        }

                        LoggingService.Debug("SOURCE_LIST", $"Adding source: {friendlyName} (Index: {index})");

                        // Rows are numbered exactly as on the fast path, so numbers stay the same
                        // across both paths.
                        var isCurrent = source.SourceId == currentSourceId;
                        var playIcon = isCurrent ? "▶" : "";
                        index++;

                        var imageKey = source.SourceId;
                        // A source whose icon lookup failed has no entry under its id, so it uses
                        // the "default" key added above.
                        if (!_sourceIconsList.Images.ContainsKey(imageKey))
                        {
                            imageKey = "default";
                        }

                        // Column 0 is left empty to carry the icon, column 1 holds the numbered
                        // name and column 2 the play marker. The Tag keeps the Source for the fast
                        // path and for switching.
                        var item = new ListViewItem(["", friendlyName, playIcon])
                        {
                            ImageKey = imageKey,
                            Tag = source
                        };

                        // Highlight current source with theme-aware colors
                        if (isCurrent)
                        {
                            if (ThemeManager.CurrentTheme == AppTheme.Dark)
                            {
                                // Dark mode: bright blue background with light text
                                item.BackColor = Color.FromArgb(66, 136, 194);
                                item.ForeColor = Color.FromArgb(230, 230, 230);
                            }
                            else
                            {
                                // Light mode: light blue tint with dark blue text
                                item.BackColor = Color.FromArgb(230, 244, 255);
                                item.ForeColor = Color.FromArgb(0, 90, 158); // Dark blue text
                            }
                            
                            // Bold comes from the list font, because the new row has no font of
                            // its own yet.
                            item.Font = new Font(_sourcesList.Font, FontStyle.Bold);

                            // Make play indicator color stand out
                            if (item.SubItems.Count > 2)
                                item.SubItems[2].ForeColor = Color.FromArgb(0, 200, 0); // Green
                        }
                        else
                        {
                            // New rows only need the type colour; their background already matches
                            // the list.
                            item.ForeColor = SourceColorHelper.GetSourceTypeColor(source.Type);
                        }

                        _sourcesList.Items.Add(item);
                    }

                    LoggingService.Debug("SOURCE_LIST_IMAGELIST", "ImageList attached to ListView",
                        new Dictionary<string, object>
                        {
                            ["ImageListCount"] = _sourceIconsList.Images.Count,
                            ["ListViewImageList"] = _sourcesList.SmallImageList != null,
                            ["ItemCount"] = _sourcesList.Items.Count
                        });

                    // Resize columns to ensure text is visible
                    ResizeSourcesListColumns();

                    // Force ListView repaint with new icons
                    _sourcesList.Refresh();
                    // Refresh and Invalidate request a repaint, and Application.DoEvents then
                    // processes pending window messages right away, which can run other queued
                    // events before this method continues.
                    _sourcesList.Invalidate();
                    // Force immediate repaint (not waiting for paints queue)
                    Application.DoEvents();

                }
                finally
                {
                    // Runs on every exit from the rebuild block, including the placeholder return.
                    _sourcesList.EndUpdate();
                }

                // Adjust form height AFTER ListView is fully populated
                // Use BeginInvoke to ensure layout is complete before adjusting
                this.BeginInvoke(new Action(() =>
                {
                    // Queued only after a rebuild that added rows, so the form height is measured
                    // against the populated list.
                    AdjustFormHeightAfterCollapse();
                }));
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and the list may be left partly built until the
                // next snapshot.
                LoggingService.Warning("UPDATE_SOURCES", "Error updating sources list", ex);
            }
        }

        /// <summary>
        /// Switches to the source the user selected from the sources list.
        /// Shows status and refreshes state after successful change.
        /// </summary>
        async Task SwitchToSelectedSource()
        {
            // Returns silently when nothing is selected or there is no controller to send the
            // command to.
            if (_sourcesList.SelectedItems.Count == 0 || _ctrl == null)
                return;

            var selectedItem = _sourcesList.SelectedItems[0];
            // Rows without a Source tag, such as the placeholder, do nothing.
            if (selectedItem.Tag is not Source source) return;

            try
            {
                var friendlyName = ConfigManager.Config.GetSourceFriendlyName(source);
                // The label is set before the command is sent, so the user sees the target right
                // away.
                SetStatus($"Switching to {friendlyName}...");
                
                // Update display labels immediately for visual feedback
                _currentSourceName.Text = $"{friendlyName} ({source.Type})";
                _toolTip.SetToolTip(_currentSourceName, $"{friendlyName}\nType: {source.Type}");

                // Send command to speaker
                await _ctrl.SetSourceAsync(source.SourceId);
                // After the command completes, a fixed 300 ms pause comes before LoadStateAsync
                // reads the state back.
                await Task.Delay(AppConstants.UI.SOURCE_SWITCH_DELAY_MS); // Give speaker time to switch

                // Refresh state to confirm change
                await LoadStateAsync();
                SetStatus($"Switched to {friendlyName}");
            }
            catch (Exception ex)
            {
                // On failure the status shows a friendly error. The source label keeps the name
                // set above until a later state load replaces it.
                SetStatus(GetUserFriendlyError(ex, "source switch"));
                LoggingService.Warning("SOURCE_SWITCH", "Error switching source", ex,
                    new Dictionary<string, object>
                    {
                        ["SourceId"] = source.SourceId,
                        ["SourceType"] = source.Type,
                        ["DeviceIP"] = _currentIp ?? "Unknown"
                    });
            }
        }
    }
}
