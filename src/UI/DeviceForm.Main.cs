/*
 * DeviceForm's own part: the fields the other partial files share, the constructor that builds the
 * window, and the small helpers they call (window title, icons, ping, redraw messages). The
 * constructor sizes the form from AppConstants.UI, puts it back where ConfigManager last saw it,
 * then creates the timers, the collapse animation and the controls. Shown loads the saved
 * speakers; closing saves the bounds and releases timers, tray icon, hotkeys and controller.
 * Arguments forwarded by a second copy arrive through SingleInstanceManager and are read by
 * CommandLineHandler as this copy's own were; a -connect:<ip> among them connects at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;
using ixteVia.UI.Controls;

namespace ixteVia.UI
{
    public partial class DeviceForm : Form
    {
        /// <summary>
        /// One second: the quiet time after which the volume click burst resets, and also the
        /// factor that turns PollingIntervalSeconds into the poll timer's milliseconds.
        /// </summary>
        private const int VOLUME_RESET_DELAY_MS = 1000;
        private const int WM_SETREDRAW = 0x0B;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // Device list view and its favourite stars
        private ListView _deviceList;
        /// <summary>
        /// Counts the calls to LoadSavedDevices, so a load that a newer one overtook while it
        /// awaited its status checks adds no rows.
        /// </summary>
        private int _loadGeneration;
        private ImageList _starIcons;
        private ToolTip? _deviceListToolTip;
        private ListViewItem? _lastHoveredItem;
        private ToolTip _toolTip;

        // Panels
        private Panel _statusPanel;
        private Panel _aboutPanel;
        private Panel _playbackPanel;
        private Panel _sourcesPanel;
        private Panel _ctrlPanel;
        private ScrollingStatusBar _statusBar;
        private PictureBox _aboutIconPictureBox;

        // Bottom tool strip and the floating label icons beside it
        private ToolStrip _bottomToolStrip;
        private ToolStripButton _logButton;
        private ToolStripButton _settingsButton;
        private ToolStripButton _themeButton;
        private ToolStripButton _discoverButton;
        private Label _configIcon;
        private Label _backIcon;
        private Label _pausePollingIcon;
        private Label _bluetoothIcon;

        // Playback view
        private Label _connectedDeviceName;
        private Label _nowPlayingLabel;
        private Label _currentSourceName;
        private PictureBox _albumArtPicture;
        private Button _playPauseBtn;
        private Button _muteBtn;
        private Button _prevBtn;
        private Button _nextBtn;
        private Button _nightModeBtn;
        private TrackBar _volumeSlider;

        // Sources panel; collapsed it keeps the 28 px header plus a small margin
        private ListView _sourcesList;
        private ImageList _sourceIconsList;
        private Label _sourcesLabel;
        private Label _sourcesManagerIcon;
        private bool _isSourcesPanelCollapsed;
        private int _collapsedSourcesPanelHeight = 40;
        private int _targetSourcesPanelHeight;
        private bool _isAnimationInProgress;

        // Tray and side windows
        private NotifyIcon _trayIcon;
        private ContextMenuStrip _trayMenu;
        private bool _minimizedToTray;
        private LogForm? _logWindow;
        private GlobalHotkeyManager? _globalHotkeyManager;
        private TaskbarThumbnailManager? _taskbarThumbnailManager;

        // Timers. The poll timer exists from the start; InitializeTimers only sets its interval
        // and handler.
        private readonly System.Windows.Forms.Timer _pollTimer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer _statusTimer;
        private System.Windows.Forms.Timer _deviceStatusTimer;
        private System.Windows.Forms.Timer _collapseAnimationTimer;
        private System.Threading.Timer? _volumeThrottleTimer;
        private System.Threading.Timer? _volumeResetTimer;

        // Connected speaker and its last known state
        private DevialetController? _ctrl;
        private string? _currentIp;
        private string? _currentSourceType;
        private bool _isPlaying;
        private bool _isMuted;
        private bool _isConnecting;
        private bool _pollingEnabled = true;
        private bool _hasAutoConnectedOnStartup;
        private bool _isThemeChanging;

        /// <summary>
        /// Set until OnFormShown's one-shot timer clears it; minimize requests are ignored meanwhile.
        /// </summary>
        private bool _startupDelayActive = true;

        // Volume: click bursts and slider throttling, each under its own lock
        private readonly object _volumeClickLock = new object();
        private readonly object _volumeThrottleLock = new object();
        private DateTime _lastVolumeClick = DateTime.MinValue;
        private int _volumeClickCount;
        private bool _isSettingVolume;
        private bool _volumeUpdatePending;
        private int _pendingVolumeValue;

        // Album art
        private readonly HashSet<string> _failedAlbumArtUrls = new HashSet<string>();
        private string? _lastSuccessfulAlbumArtUrl;

        // Dragging the window by its panels, label and icon
        private bool _isDragging;
        private Point _dragCursorPoint;
        private Point _dragFormPoint;

        public DeviceForm()
        {
            Text = "ixteVia";
            Size = new Size(AppConstants.UI.FORM_WIDTH, AppConstants.UI.FORM_HEIGHT);
            MinimumSize = new Size(AppConstants.UI.MINIMUM_FORM_WIDTH, AppConstants.UI.MINIMUM_FORM_HEIGHT);
            // AdjustFormHeightAfterCollapse clamps to MaximumSize.Height, so it must not stay 0.
            MaximumSize = Screen.PrimaryScreen.WorkingArea.Size;
            StartPosition = FormStartPosition.CenterScreen;

            // An unsaved WindowState is all zeros, so only a stored size is restored.
            var saved = ConfigManager.Config.MainWindow;
            if (saved != null && saved.Width > 0 && saved.Height > 0)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(saved.Left, saved.Top, saved.Width, saved.Height);
            }

            // The tray icon built in InitializeUI copies the form's icon, so it is set first.
            UpdateAppIcon();

            InitializeTimers();
            InitializeCollapseAnimation();
            InitializeUI();

            Shown += OnFormShown;
            Shown += (_, __) =>
            {
                _taskbarThumbnailManager = new TaskbarThumbnailManager(this);
                _taskbarThumbnailManager.EnableCustomThumbnail();
            };
            ResizeEnd += (_, __) => SaveBounds();
            FormClosing += OnMainFormClosing;
            SingleInstanceManager.CommandLineArgsReceived += OnCommandLineArgsReceived;
        }

        /// <summary>
        /// Saves the bounds, then stops everything that could still fire into a closing form and
        /// releases what the form holds outside its Controls.
        /// </summary>
        private void OnMainFormClosing(object? sender, FormClosingEventArgs e)
        {
            SaveBounds();

            SingleInstanceManager.CommandLineArgsReceived -= OnCommandLineArgsReceived;
            ConfigManager.ConfigReloaded -= OnConfigReloaded;
            ThemeManager.ThemeChanged -= OnThemeChanged;

            // Form timers only stop: a late SetStatus or poll may still touch them.
            foreach (var timer in new[] { _pollTimer, _statusTimer, _deviceStatusTimer, _collapseAnimationTimer })
                timer?.Stop();
            _volumeThrottleTimer?.Dispose();
            _volumeResetTimer?.Dispose();

            _globalHotkeyManager?.Dispose();
            _globalHotkeyManager = null;
            _taskbarThumbnailManager?.Dispose();
            _taskbarThumbnailManager = null;

            // A tray icon left visible stays in the notification area until the mouse passes it.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            _trayMenu?.Dispose();
            _toolTip?.Dispose();
            _deviceListToolTip?.Dispose();

            _ctrl?.Dispose();
            _ctrl = null;
        }

        /// <summary>
        /// Raised on the IPC server's thread. The arguments are read on the UI thread by the same
        /// handler that read this copy's own, after clearing any address it stored earlier.
        /// </summary>
        private void OnCommandLineArgsReceived(string[] args)
        {
            if (IsDisposed || !IsHandleCreated)
                return;

            BeginInvoke(new Action(async () =>
            {
                try
                {
                    CommandLineArgs.ConnectToIp = null;
                    await CommandLineHandler.ProcessCommandLineArgs(args);

                    if (_minimizedToTray)
                    {
                        RestoreFromTray();
                    }
                    else
                    {
                        if (WindowState == FormWindowState.Minimized)
                            WindowState = FormWindowState.Normal;
                        Activate();
                    }

                    var ip = CommandLineArgs.ConnectToIp;
                    if (!string.IsNullOrEmpty(ip) && ip != _currentIp)
                    {
                        // Another speaker's session is closed first, as the back arrow would.
                        if (_ctrl != null)
                            ReturnToDiscovery();
                        await AutoConnectToDevice(ip);
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.Error("INSTANCE", "Failed to act on forwarded arguments", ex);
                }
            }));
        }

        /// <summary>
        /// "ixteVia" on the device list; connected it adds the speaker's saved name (or its IP),
        /// and "Now Playing" while it plays.
        /// </summary>
        private void UpdateWindowTitle()
        {
            if (string.IsNullOrEmpty(_currentIp))
            {
                Text = "ixteVia";
                return;
            }

            var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(_currentIp, _currentIp);
            Text = _isPlaying ? $"ixteVia - {deviceName} - Now Playing" : $"ixteVia - {deviceName}";
        }

        /// <summary>
        /// Sets the window icon from appicon.ico; without that file the current icon stays.
        /// </summary>
        private void UpdateAppIcon()
        {
            var icon = LoadResourceIcon("appicon.ico");
            if (icon != null)
            {
                Icon = icon;
            }
        }

        /// <summary>
        /// Replaces the about panel's picture with the named icon file, found the same way as the
        /// window icon. The file name is the same for both themes; when it cannot be found the
        /// current picture stays.
        /// </summary>
        private void UpdateAboutIcon(string iconFile, bool isDark)
        {
            using var icon = LoadResourceIcon(iconFile);
            if (icon == null || _aboutIconPictureBox == null)
            {
                LoggingService.Debug("UI", $"About icon {iconFile} not found (dark theme: {isDark})");
                return;
            }

            var oldImage = _aboutIconPictureBox.Image;
            _aboutIconPictureBox.Image = icon.ToBitmap();
            oldImage?.Dispose();
        }

        /// <summary>
        /// Looks for an icon among the embedded resources, then in the Resources folder beside the
        /// program; null when neither holds it or it cannot be read.
        /// </summary>
        private static Icon? LoadResourceIcon(string iconName)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceNames = asm.GetManifestResourceNames();
                foreach (var name in new[] { $"ixteVia.Resources.{iconName}", $"ixteVia.{iconName}", $"ixteVia.UI.Resources.{iconName}" })
                {
                    if (!resourceNames.Contains(name)) continue;
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream != null) return new Icon(stream);
                }

                var iconPath = Path.Combine(Application.StartupPath, "Resources", iconName);
                return File.Exists(iconPath) ? new Icon(iconPath) : null;
            }
            catch (Exception ex)
            {
                LoggingService.Debug("UI", $"Could not load icon {iconName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Picks the image in the icon closest to the small icon size the notification area draws.
        /// </summary>
        private static Icon ExtractBestIconForSystemTray(Icon icon)
        {
            return new Icon(icon, SystemInformation.SmallIconSize);
        }

        /// <summary>
        /// One ping; null when the host cannot be resolved or the ping cannot be sent.
        /// </summary>
        private static async Task<PingReply?> PingAsync(string host, int timeoutMs)
        {
            using var ping = new Ping();
            try
            {
                // An address is pinged as such: Mono resolves an address string by reverse lookup first.
                return System.Net.IPAddress.TryParse(host, out var address)
                    ? await ping.SendPingAsync(address, timeoutMs)
                    : await ping.SendPingAsync(host, timeoutMs);
            }
            catch (PingException)
            {
                return null;
            }
        }
    }
}
