/*
 * Builds the form's about panel and playback panel. It also holds small helpers that draw icons,
 * center the tagline, recolor the about panel for a theme, and switch or renew the device
 * connection. SetupAboutPanel and SetupPlaybackPanel each create their controls, wire events and
 * add a panel to the form, so each is meant to run once during form setup. Several controls share
 * the form's _isDragging, _dragCursorPoint and _dragFormPoint fields: a left press records where
 * the cursor and form are, each move shifts the form by the cursor's offset, and a release ends
 * the drag. The tagline label's animation event takes a tagline from a TaglineRevealControl and,
 * on a new find, writes progress to the config and saves it without waiting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;
using ixteVia.UI.Controls;

namespace ixteVia.UI;

public partial class DeviceForm
{
    /// <summary>
    /// Builds a 220-pixel-high panel docked to the form's bottom. It holds the version label, the
    /// link label, the app icon and the animated tagline panel. The icon drags the form and shows
    /// discovery progress when clicked. The method must run on the UI thread because it adds to
    /// Controls, and _toolTip must already exist because SetToolTip is called on it.
    /// </summary>
    private void SetupAboutPanel()
    {
        _aboutPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 220,
            Padding = new Padding(0),
            Visible = true, // Show the about panel by default
            BackColor = ThemeManager.CurrentColors.PanelColor
        };
        
        // Main container for centered content
        var centerContainer = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 120,
            BackColor = Color.Transparent
        };
        
        // Get app icon from resources (app.ico) - try multiple paths
        System.Drawing.Image? appIcon = null;
        // The icon is searched for first among embedded resources under three candidate names,
        // then as a file in the startup folder's Resources directory. Any exception, such as bad
        // icon data or an I/O error, is swallowed and leaves appIcon null.
        try
        {
            var iconName = "appicon.ico";
            var possibleNames = new[]
            {
                $"ixteVia.Resources.{iconName}",
                $"ixteVia.{iconName}",
                $"ixteVia.UI.Resources.{iconName}"
            };
            string? resourceToUse = null;
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var name in possibleNames)
            {
                // The first candidate name found wins, and the loop stops there.
                if (asm.GetManifestResourceNames().Contains(name)) { resourceToUse = name; break; }
            }
            if (resourceToUse != null)
            {
                using var stream = asm.GetManifestResourceStream(resourceToUse);
                if (stream != null)
                {
                    // The Icon and the stream are disposed when this scope ends, so only the
                    // Bitmap made by ToBitmap is kept.
                    using var icon = new System.Drawing.Icon(stream);
                    appIcon = icon.ToBitmap();
                }
            }
            if (appIcon == null)
            {
                var iconPath = Path.Combine(Application.StartupPath, "Resources", iconName);
                if (File.Exists(iconPath))
                {
                    using var icon = new System.Drawing.Icon(iconPath);
                    appIcon = icon.ToBitmap();
                }
            }
            if (appIcon == null)
            {
                // Final fallback to the icon file in the Resources folder
                var legacyPath = Path.Combine(Application.StartupPath, "Resources", "appicon.ico");
                if (File.Exists(legacyPath))
                {
                    using var icon = new System.Drawing.Icon(legacyPath);
                    appIcon = icon.ToBitmap();
                }
            }
        }
        catch { }

        // Create taglineRevealer early so it's available for MouseClick handler
        var taglineRevealer = new TaglineRevealControl();

        // Load discovered taglines from config
        if (ConfigManager.Config.DiscoveredTaglines != null && ConfigManager.Config.DiscoveredTaglines.Length > 0)
        {
            // Restores the stored tagline indices so discovery progress carries over between runs;
            // it is skipped when the config holds null or an empty array.
            taglineRevealer.LoadDiscoveredTaglines(ConfigManager.Config.DiscoveredTaglines);
        }

        // When no icon was found, the running executable's associated icon is used; the
        // null-conditional leaves Image null if that lookup also returns null.
        _aboutIconPictureBox = new PictureBox
        {
            Image = appIcon ?? System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)?.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(128, 128), // square icon aligned with image
            Location = new Point(66, 52),
            BackColor = Color.Transparent,
            Padding = new Padding(2)
        };

        // Let the icon drag the form
        _aboutIconPictureBox.MouseDown += (s, e) =>
        {
            // Only the left button starts a drag. The cursor and form positions are snapshots
            // taken at press time, in the same fields the playback panel's drag handlers use.
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragCursorPoint = Cursor.Position;
                _dragFormPoint = this.Location;
            }
        };

        _aboutIconPictureBox.MouseMove += (s, e) =>
        {
            if (_isDragging)
            {
                // The offset is taken in screen coordinates from Cursor.Position, so it stays
                // stable while the control moves with the form. For example, a press at (500,300)
                // with the form at (100,100), followed by the cursor reaching (530,290), gives dif
                // (30,-10), and the form moves to (130,90).
                Point dif = Point.Subtract(Cursor.Position, new Size(_dragCursorPoint));
                this.Location = Point.Add(_dragFormPoint, new Size(dif));
            }
        };

        _aboutIconPictureBox.MouseUp += (s, e) =>
        {
            // Releasing any button ends the drag, not only the left one.
            _isDragging = false;
        };

        // Each click reads the reveal control's current counts, so the balloon includes
        // discoveries made since the last click. The F0 format drops decimals, so a
        // DiscoveryPercentage of 25.4 shows as 25%. The balloon's ToolTip is made on the first
        // click and shown again by the later ones.
        ToolTip? tooltip = null;
        _aboutIconPictureBox.Click += (s, e) =>
        {
            int discoveredCount = taglineRevealer.DiscoveredCount;
            int totalTaglines = taglineRevealer.TotalTaglines;
            double percentage = taglineRevealer.DiscoveryPercentage;


            var tooltipText = $"📯 Version 1.0.0.813-rc\n" +
                             $"📊 Discovery Progress: {discoveredCount}/{totalTaglines} taglines found ({percentage:F0}%)\n" +
                             $"🎯 Keep exploring to find more!";

            // Show tooltip above the icon (upward tooltip)
            tooltip ??= new ToolTip
            {
                ToolTipTitle = "📯 ixteVia Info",
                IsBalloon = true,
                UseAnimation = true,
                UseFading = true,
                AutomaticDelay = 5000,
                AutoPopDelay = 8000
            };

            // Position tooltip above the icon (y position is above the icon)
            tooltip.Show(tooltipText, _aboutIconPictureBox,
                        _aboutIconPictureBox.Width / 2, -100, 8000);

            // Log for debugging
            LoggingService.Debug("TOOLTIP", $"Showing upward tooltip: {tooltipText}");
        };
        
        // Get dynamic version from assembly
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The version comes from the assembly metadata and falls back to "1.0.0" when the assembly
        // has none; it feeds the bold label's text.
        var version = assembly.GetName().Version?.ToString() ?? "1.0.0";
        // Horizontal reference used later to place both labels, once they are added and their
        // preferred widths can be read.
        var panelCenterX = 130;
        
        
 
        var versionLabel = new Label
        {
            Text = $"ixteVia {version} (RC)",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleCenter,
            MaximumSize = new Size(260, 0),
            ForeColor = ThemeManager.CurrentColors.ForegroundColor,
            BackColor = Color.Transparent
        };
        
        // Store detailed info in tooltip for version label
        var versionInfo = $"🎵 SelneVio Control • IP Control API Client • Made for Devialet Community";
        
        // Registered on the form's _toolTip field, so the hover text lasts as long as the form,
        // unlike the balloon created on each icon click.
        _toolTip.SetToolTip(versionLabel, versionInfo);
        
        // Link label below the version label (positioned more conservatively)
        var urlLinkLabel = new Label
        {
            Text = "remote-app.example/ixteVia",
            Font = new Font("Segoe UI", 8, FontStyle.Underline),
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = ThemeManager.CurrentColors.LinkColor,
            Cursor = Cursors.Hand,
            Name = "urlLinkLabel"
        };

        // A click opens the address returned by InstallLicenseService.FormatUrlWithTelemetry with
        // the shell's default handler; UseShellExecute is needed for a URL to open this way in
        // .NET. Any failure shows a warning box instead of escaping the event handler.
        urlLinkLabel.Click += (_, _) =>
        {
            try
            {
                string url = InstallLicenseService.FormatUrlWithTelemetry("https://remote-app.example/ixteVia", includeVersion: true);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open link: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        // Hover switches to the accent color and leaving restores LinkColor. Both read
        // ThemeManager.CurrentColors when the event fires, so a theme change takes effect on the
        // next hover. The name urlLinkLabel contains "Link", so UpdateAboutPanelControlColors
        // leaves this label's color to these handlers.
        urlLinkLabel.MouseEnter += (s, e) =>
        {
            urlLinkLabel.ForeColor = ThemeManager.CurrentColors.AccentLightColor;
        };

        urlLinkLabel.MouseLeave += (s, e) =>
        {
            urlLinkLabel.ForeColor = ThemeManager.CurrentColors.LinkColor;
        };

        // Store the URL info in tooltip
        var versionUrlInfo = "🌐 Get Updates: https://remote-app.example/ixteVia • Documentation";
        // Same shared tooltip as the bold label, with its own text for the link.
        _toolTip.SetToolTip(urlLinkLabel, versionUrlInfo);
        
        // Split animated taglines panel - separate from icon for dynamic tagline rotation
        var taglinePanel = new Panel
        {
            Size = new Size(280, 40),
            Location = new Point(0, 180),
            BackColor = Color.Transparent,
            Visible = true // Always visible - animates between left/right and center states
        };

        // Create animated split tagline label
        var taglineLabel = new AnimatedSplitLabel
        {
            LeftText = "🌪 Disrupt the",
            RightText = "silence. 🔊",
            CenterText = "#DominateTheDecibels • Crafted w/🔥",
            Size = new Size(280, 35),
            Location = new Point(0, 0),
            EnableAttractMode = true,
            AttractInterval = ConfigManager.Config.AnimatedSplitLabelAttractIntervalMs,
            Shyness = ConfigManager.Config.AnimatedSplitLabelShynessMs,
            PopAnimationDuration = ConfigManager.Config.AnimatedSplitLabelPopDurationMs,
            Visible = true,
            BackColor = ThemeManager.CurrentColors.PanelColor,
            ForeColor = ThemeManager.CurrentColors.ForegroundColor
        };

        // Subscribe to animation events to reveal new taglines during center state
        taglineLabel.AnimationStarted += (s, e) =>
        {
            // Runs each time an animation starts. RevealRandomTagline returns the text, whether it
            // is a new find, and a progress value. A null or empty text leaves the center text
            // unchanged and skips the logging, saving and toast.
            var (revealedTagline, isNewDiscovery, progress) = taglineRevealer.RevealRandomTagline();
            if (!string.IsNullOrEmpty(revealedTagline))
            {
                // Update the center text with the revealed tagline
                taglineLabel.CenterText = revealedTagline;

                // Only new finds are written to the config; repeats are logged at debug level
                // only.
                if (isNewDiscovery)
                {
                    // Log and persist new discovery
                    LoggingService.Info("TAGLINE", $"🎉 NEW TAGLINE DISCOVERED: {revealedTagline}",
                        new Dictionary<string, object> { {"TaglineText", revealedTagline}, {"Progress", progress}, {"IsNew", true} });

                    // The full set of discovered indices replaces the stored array. The save is
                    // fire-and-forget, so the handler does not wait on disk during the animation,
                    // and a failed save is not observed here.
                    ConfigManager.Config.DiscoveredTaglines = taglineRevealer.GetDiscoveredIndices();
                    ConfigManager.Config.LastTaglineRevealTime = DateTime.Now;
                    _ = ConfigManager.SaveAsync();
                }
                else
                {
                    // Log as regular fun mode reveal (optional - might be too verbose)
                    LoggingService.Debug("TAGLINE", $"Tagline revealed: {revealedTagline}",
                        new Dictionary<string, object> { {"TaglineText", revealedTagline}, {"Progress", progress}, {"IsNew", false} });
                }

                // Show toast notification if enabled
                if (ConfigManager.Config.EnableToastNotifications)
                {
                    // New finds get a headline line and repeats get a horn prefix; both end with
                    // the progress value on its own line.
                    var toastMessage = isNewDiscovery
                        ? $"🎉 NEW DISCOVERY!\n{revealedTagline}\n{progress}"
                        : $"📯 {revealedTagline}\n{progress}";

                    // The toast gets a 4000 ms duration, FunMode and normal priority.
                    var toast = new ToastForm(
                        toastMessage,
                        durationMs: 4000,
                        attractMode: ToastForm.AttractMode.FunMode,
                        priority: ToastPriority.Normal // Pass priority
                    );
                    // Show rather than ShowDialog, so the tagline keeps animating while the toast
                    // plays.
                    toast.Show(); // Non-blocking - let it animate in/out
                }
            }
        };

        // Add taglineLabel to panel and center it in the panel
        taglinePanel.Controls.Add(taglineLabel);
        // Centering runs now and again on every panel resize or label size change. With the panel
        // at 280x40 and the label at 280x35, the label lands at (0,2), since (40-35)/2 = 2 in
        // integer division.
        CenterTaglineInPanel(taglineLabel, taglinePanel);

        // Keep taglineLabel centered in panel
        taglinePanel.Resize += (s, e) => CenterTaglineInPanel(taglineLabel, taglinePanel);
        taglineLabel.SizeChanged += (s, e) => CenterTaglineInPanel(taglineLabel, taglinePanel);
        
        // Controls are added first and placed below.
        centerContainer.Controls.AddRange(new Control[] { versionLabel, urlLinkLabel, _aboutIconPictureBox, taglinePanel });

        // Position labels around the icon
        versionLabel.Location = new Point(panelCenterX - versionLabel.PreferredSize.Width / 2 - 10, 10);
        // Placed the same way as the bold label: X = panelCenterX - half the preferred width - 10.
        // For example, a label 160 pixels wide gets X = 130 - 80 - 10 = 40. Y 30 puts it under the
        // bold label at Y 10.
        urlLinkLabel.Location = new Point(panelCenterX - urlLinkLabel.PreferredSize.Width / 2 - 10, 30);
        // This replaces the Location given in the panel's initializer, so this value is the one
        // that applies.
        taglinePanel.Location = new Point(-10, 175); // Move left by 10px
        

        // The container fills the about panel, which is then added to the form's controls.
        _aboutPanel.Controls.Add(centerContainer);

        // Add about panel to the main form
        Controls.Add(_aboutPanel);

        // Ensure status panel is correctly positioned after adding other panels
        _statusPanel?.BringToFront();
    }

    /// <summary>
    /// Draws a 64x64 transparent bitmap with a blue bar, two arcs and the text "sP". The caller
    /// owns the returned Bitmap and must dispose it.
    /// </summary>
    private Image CreateFallbackIcon()
    {
        // Create a fallback icon if app.ico is not available
        var bitmap = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            
            // Draw a simple icon: a bar and arcs, in blue
            using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
            using (var pen = new Pen(Color.FromArgb(0, 120, 215), 2f))
            {
                // The small body rectangle; the square drawn after it overlaps its left edge.
                g.FillRectangle(brush, 20, 25, 15, 14);
                // Arc (surround field)
                g.DrawArc(pen, 35, 20, 20, 24, -30, 60);
                // Both arcs sweep 60 degrees starting at -30, so they are symmetric about the
                // rightward horizontal; this second, larger one sits outside the first.
                g.DrawArc(pen, 40, 15, 20, 34, -30, 60);
                g.FillRectangle(brush, 15, 28, 8, 8);
            }
            
            // Add "sP" text for ixteVia in blue
            using (var font = new Font("Segoe UI", 12, FontStyle.Bold))
            using (var textBrush = new SolidBrush(Color.FromArgb(0, 120, 215)))
            {
                // The text sits at Y 45, under the drawing and inside the 64-pixel height.
                g.DrawString("sP", font, textBrush, 10, 45);
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Centers the control on both axes inside the panel and returns early when either argument is
    /// null. A control larger than the panel gets a negative position and overflows evenly on both
    /// sides; for example, 300 wide in 280 gives X = -10.
    /// </summary>
    private void CenterTaglineInPanel(Control tagline, Panel panel)
    {
        if (tagline == null || panel == null) return;

        // Center taglineLabel horizontally and vertically in the panel
        int centerX = (panel.Width - tagline.Width) / 2;
        int centerY = (panel.Height - tagline.Height) / 2;

        tagline.Location = new Point(centerX, centerY);
    }

    /// <summary>
    /// Recolors a control tree for a theme. The checks run in order, so a control that matches an
    /// earlier branch never reaches a later one. Labels whose names contain "Link" skip the label
    /// branch, which keeps the link color. Name.Contains is case-sensitive, so only names with a
    /// lowercase "tagline" match the third branch.
    /// </summary>
    private void UpdateAboutPanelControlColors(Control control, ThemeColors colors)
    {
        if (control == null) return;
        
        if (control is Label label && !label.Name.Contains("Link"))
        {
            label.ForeColor = colors.ForegroundColor;
            // A transparent background is left alone so the parent's color keeps showing through.
            if (label.BackColor != Color.Transparent)
            {
                label.BackColor = colors.PanelColor;
            }
        }
        else if (control is Panel panel)
        {
            if (panel.BackColor != Color.Transparent)
            {
                panel.BackColor = colors.PanelColor;
            }
            panel.ForeColor = colors.ForegroundColor;
        }
        else if (control.Name.Contains("tagline") || control is AnimatedSplitLabel)
        {
            // Taglines should use foreground color for text
            control.ForeColor = colors.ForegroundColor;
            if (control.BackColor != Color.Transparent)
            {
                control.BackColor = colors.PanelColor;
            }
        }
        
        // Recursively update all child controls
        foreach (Control child in control.Controls)
        {
            // The recursion runs for every control whichever branch matched, so the whole subtree
            // is covered.
            UpdateAboutPanelControlColors(child, colors);
        }
    }

    /// <summary>
    /// Builds the playback panel, hidden at first and filling the form. WinForms docks the control
    /// added last first, so the top-docked order, from the top, is the drag handle, the now-playing
    /// row, the source name, then the transport buttons.
    /// </summary>
    private void SetupPlaybackPanel()
    {
        // Snug playback panel layout
        _playbackPanel = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(5, 0, 5, 0), AutoSize = false };
        
          // Drag handle at the very top
        var dragHandle = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(0, 0, 0, 0), Cursor = Cursors.SizeAll };
        // Same drag logic as the about icon, using the same shared fields.
        dragHandle.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragCursorPoint = Cursor.Position;
                _dragFormPoint = this.Location;
            }
        };
        dragHandle.MouseMove += (s, e) =>
        {
            if (_isDragging)
            {
                Point dif = Point.Subtract(Cursor.Position, new Size(_dragCursorPoint));
                this.Location = Point.Add(_dragFormPoint, new Size(dif));
            }
        };
        dragHandle.MouseUp += (s, e) => { _isDragging = false; };

          // Connected device name inside the drag handle
          _connectedDeviceName = new Label
        {
            Name = "connectedDeviceName",
            Text = "–",
            AutoSize = true,
            Font = new Font(this.Font.FontFamily, this.Font.Size - 1, FontStyle.Regular),
            Padding = new Padding(0, 5, 0, 5),
            Dock = DockStyle.Left,
            AccessibleName = "Connected Device Name",
            AccessibleDescription = "The name of the currently connected Devialet device",
            Cursor = Cursors.SizeAll
        };
        // Mouse events go to the child under the pointer, so the name label repeats the drag
        // handlers; without them, pressing on the text would not move the form.
        _connectedDeviceName.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _isDragging = true; _dragCursorPoint = Cursor.Position; _dragFormPoint = this.Location; } };
        _connectedDeviceName.MouseMove += (s, e) => { if (_isDragging) { Point dif = Point.Subtract(Cursor.Position, new Size(_dragCursorPoint)); this.Location = Point.Add(_dragFormPoint, new Size(dif)); } };
        _connectedDeviceName.MouseUp += (s, e) => { _isDragging = false; };
        dragHandle.Controls.Add(_connectedDeviceName);

        // Album art and now playing label
        var nowPlayingPanel = new Panel { Dock = DockStyle.Top, Height = 45, Padding = new Padding(0), Cursor = Cursors.SizeAll };
        // The now-playing row is draggable too, as are its label below and the handle above.
        nowPlayingPanel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _isDragging = true; _dragCursorPoint = Cursor.Position; _dragFormPoint = this.Location; } };
        nowPlayingPanel.MouseMove += (s, e) => { if (_isDragging) { Point dif = Point.Subtract(Cursor.Position, new Size(_dragCursorPoint)); this.Location = Point.Add(_dragFormPoint, new Size(dif)); } };
        nowPlayingPanel.MouseUp += (s, e) => { _isDragging = false; };

        // Hidden until there is art to show. The Fill label is added before this Left-docked
        // picture, so the picture docks first at the left edge and the label takes the rest.
        _albumArtPicture = new PictureBox
        {
            Width = 48,
            Dock = DockStyle.Left,
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.None,
            Padding = new Padding(3, 3, 5, 3),
            Visible = false,
        };

        // UseMnemonic is false so an ampersand in a track title shows as written instead of
        // becoming an access-key underline.
        _nowPlayingLabel = new Label
        {
            Name = "_nowPlayingLabel",
            Text = "Now Playing: –",
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 45,
            TextAlign = ContentAlignment.TopLeft,
            Font = new Font(this.Font.FontFamily, this.Font.Size - 1),
            Padding = new Padding(2, 5, 5, 0),
            UseMnemonic = false,
            Cursor = Cursors.SizeAll
        };
        _nowPlayingLabel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _isDragging = true; _dragCursorPoint = Cursor.Position; _dragFormPoint = this.Location; } };
        _nowPlayingLabel.MouseMove += (s, e) => { if (_isDragging) { Point dif = Point.Subtract(Cursor.Position, new Size(_dragCursorPoint)); this.Location = Point.Add(_dragFormPoint, new Size(dif)); } };
        _nowPlayingLabel.MouseUp += (s, e) => { _isDragging = false; };

        nowPlayingPanel.Controls.Add(_nowPlayingLabel);
        nowPlayingPanel.Controls.Add(_albumArtPicture);

        _currentSourceName = new Label
        {
            Name = "CurrentSourceName",
            Text = "–",
            Dock = DockStyle.Top,
            AutoSize = true,
            Font = new Font(this.Font.FontFamily, this.Font.Size - 1, FontStyle.Regular),
            Padding = new Padding(0, 5, 0, 2),
            AccessibleName = "Current Source Name",
            AccessibleDescription = "The name of the currently selected audio source"
        };
        // Create a transparent control panel for transport buttons
        _ctrlPanel = new Panel { Dock = DockStyle.Top, Height = AppConstants.UI.CONTROL_PANEL_HEIGHT, Padding = new Padding(0, 2, 0, 2) };
        // Both setup calls must run before the Add calls below, which use _ctrlPanel's buttons and
        // _sourcesPanel.
        SetupControlButtons();
        
        SetupSourcesPanel();
        
        _playbackPanel.Controls.Add(_ctrlPanel);
        _playbackPanel.Controls.Add(_currentSourceName);
        _playbackPanel.Controls.Add(nowPlayingPanel);
        _playbackPanel.Controls.Add(dragHandle);
          _playbackPanel.Controls.Add(_sourcesPanel);
        // Add playback panel to the main form
        Controls.Add(_playbackPanel);
        
        // Runs last, after the playback panel is on the form.
        PositionSourcesPanel();
    }

    /// <summary>
    /// Draws a glyph string centered in a square transparent bitmap. The font is 60% of size in
    /// points, so size 24 gives 14.4. The StringFormat's center alignment over the full rectangle
    /// does the centering. The caller owns the returned Bitmap.
    /// </summary>
    private Image CreateMenuIcon(string unicode, int size)
    {
        var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            
            using (var font = new Font("Segoe UI Emoji", size * 0.6f, FontStyle.Regular))
            using (var brush = new SolidBrush(Color.Black))
            {
                using (var stringFormat = new StringFormat())
                {
                    stringFormat.Alignment = StringAlignment.Center;
                    stringFormat.LineAlignment = StringAlignment.Center;
                    
                    // Create rectangle that covers the entire icon area
                    var rect = new RectangleF(0, 0, size, size);
                    g.DrawString(unicode, font, brush, rect, stringFormat);
                }
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Does nothing without a controller and a current IP, and then the stored preference is not
    /// changed either. Otherwise the save is awaited before connecting, so the new namespace stays
    /// stored even if the connection fails.
    /// </summary>
    private async Task ChangeNamespace(DevialetNamespace newNamespace)
    {
        if (_ctrl != null && !string.IsNullOrEmpty(_currentIp))
        {
            ConfigManager.Config.PreferredNamespace = newNamespace;
            await ConfigManager.SaveAsync();
            SetStatus($"Switching to {newNamespace} namespace...");
            await ConnectToDevice(_currentIp, newNamespace);
        }
    }

    /// <summary>
    /// Reconnects to the same address through ConnectToDevice's one-argument form. Without a
    /// controller or IP nothing happens and no status is shown.
    /// </summary>
    private async Task ReconnectDevice()
    {
        if (_ctrl != null && !string.IsNullOrEmpty(_currentIp))
        {
            SetStatus("Reconnecting...");
            await ConnectToDevice(_currentIp);
        }
    }
}
