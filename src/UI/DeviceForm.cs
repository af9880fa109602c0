/*
 * Builds and arranges the form's chrome: the device list, the bottom status strip, a right-aligned
 * tool strip and the floating label icons, and custom paints list headers and rows by theme. The
 * setup methods create controls and hook events, and UpdateToolbarVisibility runs on Load and
 * Resize to decide which buttons show for the active view. It also pins the tool strip and label
 * icons onto the status panel's row by absolute coordinates. ResumeFormRedraw turns window
 * repainting back on for the form and its two main panels once an animation has finished. Drawing
 * handlers read ThemeManager on each call, so a theme change shows at the next repaint.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;

namespace ixteVia.UI
{
    public partial class DeviceForm : Form
    {
        /// <summary>
        /// Does nothing unless an animation is marked in progress, so a second call cannot resend
        /// the redraw messages. The flag is cleared first.
        /// </summary>
        private void ResumeFormRedraw()
        {
            if (_isAnimationInProgress)
            {
                _isAnimationInProgress = false;

                const int TRUE = 1;

                // WM_SETREDRAW with a true value lets the window paint again, first for the form
                // and then for each panel.
                SendMessage(this.Handle, WM_SETREDRAW, new IntPtr(TRUE), IntPtr.Zero);

                // Child panels are re-enabled only when they exist and have a window handle.
                if (_sourcesPanel != null && _sourcesPanel.Handle != IntPtr.Zero)
                {
                    SendMessage(_sourcesPanel.Handle, WM_SETREDRAW, new IntPtr(TRUE), IntPtr.Zero);
                }

                if (_playbackPanel != null && _playbackPanel.Handle != IntPtr.Zero)
                {
                    SendMessage(_playbackPanel.Handle, WM_SETREDRAW, new IntPtr(TRUE), IntPtr.Zero);
                }

                // Invalidate(true) marks the form and all its children dirty, and Refresh then
                // paints them right away, so nothing frozen during the animation stays on screen.
                this.Invalidate(true);
                this.Refresh();
            }
        }

        private void SetupStatusPanel()
        {
            _statusPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = AppConstants.UI.STATUS_PANEL_HEIGHT
            };

            // The left half of the status row holds the scrolling status bar; the right half stays
            // free for the floating icons and tool strip placed over it.
            var leftPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = _statusPanel.Width / 2
            };

            _statusBar = new ixteVia.UI.Controls.ScrollingStatusBar
            {
                Dock = DockStyle.Fill,
                StatusText = "Ready"
            };

            leftPanel.Controls.Add(_statusBar);
            _statusPanel.Controls.Add(leftPanel);
            Controls.Add(_statusPanel);

            // Keeps the status bar at half the panel's width; for example an 800-pixel panel gives
            // a 400-pixel left panel.
            _statusPanel.Resize += (s, e) =>
            {
                leftPanel.Width = _statusPanel.Width / 2;
            };
        }

        private void SetupFloatingIcons()
        {
            // Dock is None because UpdateToolbarVisibility places the strip by hand at the right
            // end of the status row.
            _bottomToolStrip = new ToolStrip
            {
                Dock = DockStyle.None,
                AutoSize = true,
                Height = 26,
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System,
                BackColor = Color.Transparent,
                LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow,
                ShowItemToolTips = true
            };

            _logButton = new ToolStripButton
            {
                Text = "📝",
                Font = new Font("Segoe UI Emoji", 10f),
                ToolTipText = "Show log window (Ctrl+L)",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Alignment = ToolStripItemAlignment.Right
            };
            _logButton.Click += OnLogIconClicked;
            _bottomToolStrip.Items.Add(_logButton);

            _settingsButton = new ToolStripButton
            {
                Text = "🔧",
                Font = new Font("Segoe UI Emoji", 10f),
                ToolTipText = "Settings (F4)",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Alignment = ToolStripItemAlignment.Right
            };
            // Shows settings as a modal dialog owned by this form and disposes it once it closes.
            _settingsButton.Click += (_, __) =>
            {
                using (var settingsForm = new SettingsForm())
                {
                    settingsForm.ShowDialog(this);
                }
            };
            _bottomToolStrip.Items.Add(_settingsButton);

            _themeButton = new ToolStripButton
            {
                Text = "🎨",
                Font = new Font("Segoe UI Emoji", 10f),
                ToolTipText = "Toggle theme (Ctrl+Shift+T)",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Alignment = ToolStripItemAlignment.Right
            };
            _themeButton.Click += OnThemeIconClicked;
            _themeButton.MouseDown += OnThemeIconMouseDown;
            _bottomToolStrip.Items.Add(_themeButton);

            _discoverButton = new ToolStripButton
            {
                Text = "🔍",
                Font = new Font("Segoe UI Emoji", 10f),
                ToolTipText = "Discover devices on network (F5)",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Alignment = ToolStripItemAlignment.Right
            };
            // Discovery runs on the thread pool and is not awaited, so the click returns at once
            // and the UI thread never blocks on the network search.
            _discoverButton.Click += (s, e) => { _ = Task.Run(() => DiscoverDevices()); };
            _bottomToolStrip.Items.Add(_discoverButton);

            // The label icons start hidden. They are plain Labels with hand cursors and shared
            // tooltips, not tool strip items, so each is placed on its own.
            _configIcon = new Label
            {
                Text = "⚙",
                AutoSize = true,
                Font = new Font("Segoe UI Emoji", 12f),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _toolTip.SetToolTip(_configIcon, "⚙ Open configuration file");
            _configIcon.Click += (_, __) => OpenConfigFile();

            _backIcon = new Label
            {
                Text = "←",
                AutoSize = true,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _toolTip.SetToolTip(_backIcon, "← Back to device list");
            _backIcon.Click += (_, _) => ReturnToDiscovery();

            _pausePollingIcon = new Label
            {
                Text = "⏸",
                AutoSize = true,
                Font = new Font("Segoe UI Emoji", 12f),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _toolTip.SetToolTip(_pausePollingIcon, "⏸ Pause device polling (F8)");
            _pausePollingIcon.Click += (_, __) => TogglePolling();

            _bluetoothIcon = new Label
            {
                Text = "🎧",
                AutoSize = true,
                Font = new Font("Segoe UI Emoji", 12f),
                Cursor = Cursors.Hand,
                Visible = false
            };
            _toolTip.SetToolTip(_bluetoothIcon, "🎧 Start Bluetooth pairing (Ctrl+B)");
            _bluetoothIcon.Click += async (s, e) => await OnBluetoothPairing();

            // The icons and the strip are added straight to the form so they can float over the
            // docked status panel; BringToFront later keeps them on top.
            Controls.AddRange(new Control[] { _configIcon, _backIcon, _pausePollingIcon, _bluetoothIcon });
            Controls.Add(_bottomToolStrip);

            // Layout is recomputed on Load and on every Resize, because all icon positions come
            // from the client width.
            Load += (_, __) => UpdateToolbarVisibility();
            Resize += (_, __) => UpdateToolbarVisibility();
        }

        private void UpdateToolbarVisibility()
        {
            // May be called from a background thread, for example after discovery. It re-posts
            // itself to the UI thread without waiting and returns.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateToolbarVisibility));
                return;
            }

            // In the device list, all four buttons show. In playback, only settings and log show.
            // If neither view is visible, the buttons keep their current state.
            if (_deviceList.Visible)
            {
                _discoverButton.Visible = true;
                _themeButton.Visible = true;
                _settingsButton.Visible = true;
                _logButton.Visible = true;
            }
            else if (_playbackPanel.Visible)
            {
                _discoverButton.Visible = false;
                _themeButton.Visible = false;
                _settingsButton.Visible = true;
                _logButton.Visible = true;
            }

            if (_statusPanel?.Visible == true)
            {
                // Centres 20-pixel-high icons in the status row; with a 28-pixel panel, iconY is
                // the panel's top plus 4.
                int iconY = _statusPanel.Top + (_statusPanel.Height - 20) / 2;
                int iconSpacing = 25;
                int toolbarWidth = 0;

                if (_bottomToolStrip != null && _bottomToolStrip.Visible)
                {
                    // A hidden strip takes no space, so toolbarWidth stays 0 and the icons start
                    // nearer the right edge.
                    toolbarWidth = _bottomToolStrip.Width;
                }

                if (_bottomToolStrip != null)
                {
                    // The strip's right edge sits 5 pixels inside the client area.
                    int toolbarX = ClientRectangle.Width - _bottomToolStrip.Width - 5;
                    _bottomToolStrip.Location = new Point(toolbarX, iconY);
                    _bottomToolStrip.BringToFront();
                }

                // Icons are laid out right to left from 10 pixels left of the strip, each visible
                // one taking a 25-pixel slot. Hidden icons take no slot. For example, with a
                // 600-wide client and a 100-wide strip, nextX starts at 490: config goes to 465,
                // Bluetooth to 440, pause to 415, and back to 380.
                int nextX = ClientRectangle.Width - toolbarWidth - 10;
                if (_playbackPanel.Visible)
                {
                    if (_configIcon != null && _configIcon.Visible)
                    {
                        nextX -= iconSpacing;
                        _configIcon.Location = new Point(nextX, iconY);
                        _configIcon.BringToFront();
                    }

                    if (_bluetoothIcon != null && _bluetoothIcon.Visible)
                    {
                        nextX -= iconSpacing;
                        _bluetoothIcon.Location = new Point(nextX, iconY);
                        _bluetoothIcon.BringToFront();
                    }

                    if (_pausePollingIcon != null && _pausePollingIcon.Visible)
                    {
                        nextX -= iconSpacing;
                        _pausePollingIcon.Location = new Point(nextX, iconY);
                        _pausePollingIcon.BringToFront();
                    }

                    if (_backIcon != null && _backIcon.Visible)
                    {
                        // The back icon gets 10 extra pixels so it stands apart from the others.
                        nextX -= iconSpacing + 10;
                        _backIcon.Location = new Point(nextX, iconY);
                        _backIcon.BringToFront();
                    }
                }
            }
        }

        private void SetupDeviceListView()
        {
            _deviceList = new ListView
            {
                View = View.Details,
                Dock = DockStyle.Fill,
                SmallImageList = _starIcons,
                FullRowSelect = true,
                GridLines = false,
                Scrollable = true,
                Font = new Font("Segoe UI", 10.5f),
                HeaderStyle = ColumnHeaderStyle.None,
                OwnerDraw = false,
                ShowItemToolTips = true,
                TabStop = true,
                BorderStyle = BorderStyle.None,
                BackColor = ThemeManager.CurrentColors.PanelColor,
                ForeColor = ThemeManager.CurrentColors.ForegroundColor
            };

            _deviceList.Columns.Add("", 30);
            _deviceList.Columns.Add("Device Name", 190);
            // Three columns: a 30-pixel star column for the favourite image, the name, and a
            // narrow trailing column. Headers are hidden by HeaderStyle None.
            _deviceList.Columns.Add("", 25);

            // Spacing is applied once the native list control exists, since it needs the handle.
            _deviceList.HandleCreated += (s, e) => ApplyDeviceListSpacing();
            _deviceList.DoubleClick += async (_, __) => await OnDeviceDoubleClickAsync();
            _deviceList.MouseClick += OnDeviceListMouseClick;
            _deviceList.MouseUp += OnDeviceListMouseUp;
            _deviceList.MouseMove += DeviceList_MouseMove;
            _deviceList.KeyDown += OnDeviceListKeyDown;
            _deviceList.SizeChanged += (s, e) => ResizeDeviceListColumns();

            Controls.Add(_deviceList);

            _deviceList.GotFocus += (s, e) => LoggingService.Debug("FOCUS", "Device list gained focus");
            _deviceList.LostFocus += (s, e) => LoggingService.Debug("FOCUS", "Device list lost focus");
        }

        /// <summary>
        /// Tooltips are shown by hand rather than left to the ListView. The tooltip shows only when
        /// the pointer moves onto a different item, so moving inside one row does not show it
        /// again.
        /// </summary>
        private void DeviceList_MouseMove(object? sender, MouseEventArgs e)
        {
            var info = _deviceList.HitTest(e.X, e.Y);

            if (info.Item != null && info.Item != _lastHoveredItem)
            {
                _lastHoveredItem = info.Item;

                // The ToolTip is created on first hover and reused afterwards.
                if (_deviceListToolTip == null)
                {
                    _deviceListToolTip = new ToolTip
                    {
                        AutoPopDelay = 10000,
                        InitialDelay = 300,
                        ReshowDelay = 100,
                        ShowAlways = true
                    };
                }

                if (!string.IsNullOrEmpty(info.Item.ToolTipText))
                {
                    // Shown 15 pixels right of and 30 pixels above the cursor, for 5 seconds.
                    _deviceListToolTip.Show(info.Item.ToolTipText, _deviceList,
                        e.X + 15, e.Y - 30, 5000);
                }
            }
            else if (info.Item == null)
            {
                // Over empty space the hover memory is cleared, so coming back to the same row
                // shows its tooltip again.
                _lastHoveredItem = null;
                _deviceListToolTip?.Hide(_deviceList);
            }
        }

        /// <summary>
        /// Fills the header with a dark or system background, writes any header text, then outlines
        /// the whole cell.
        /// </summary>
        private void SourcesList_DrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
        {
            bool isDarkTheme = ThemeManager.CurrentTheme == AppTheme.Dark;

            using (var brush = new SolidBrush(isDarkTheme ? Color.FromArgb(45, 45, 48) : SystemColors.Control))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            if (!string.IsNullOrEmpty(e.Header?.Text))
            {
                TextRenderer.DrawText(e.Graphics, e.Header.Text, e.Font, e.Bounds,
                    isDarkTheme ? Color.FromArgb(200, 200, 200) : SystemColors.ControlText,
                    TextFormatFlags.Left);
            }

            using (var pen = new Pen(isDarkTheme ? Color.FromArgb(63, 63, 70) : SystemColors.ControlDark))
            {
                // Width and height are reduced by one because DrawRectangle covers the far edge
                // pixel, and the full size would fall outside the cell.
                e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
        }

        /// <summary>
        /// Unlike the sources header, this one draws only a right-edge separator line instead of a
        /// full border.
        /// </summary>
        private void DeviceList_DrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
        {
            bool isDarkTheme = ThemeManager.CurrentTheme == AppTheme.Dark;

            using (var backBrush = new SolidBrush(isDarkTheme ? Color.FromArgb(45, 45, 48) : SystemColors.Control))
            {
                e.Graphics.FillRectangle(backBrush, e.Bounds);
            }

            var flags = TextFormatFlags.Left;
            var textColor = isDarkTheme ? Color.FromArgb(241, 241, 241) : SystemColors.ControlText;
            TextRenderer.DrawText(e.Graphics, e.Header?.Text, e.Font, e.Bounds, textColor, flags);

            using (var pen = new Pen(isDarkTheme ? Color.FromArgb(63, 63, 70) : SystemColors.ControlDark))
            {
                e.Graphics.DrawLine(pen, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom);
            }
        }

        private void DeviceList_DrawItem(object? sender, DrawListViewItemEventArgs e)
        {
            // The whole row is painted per sub-item in DeviceList_DrawSubItem, so nothing is drawn
            // here.
            e.DrawDefault = false;
        }

        private void DeviceList_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = false;

            bool isDarkTheme = ThemeManager.CurrentTheme == AppTheme.Dark;

            Color bgColor;
            Color fgColor;

            // Selected rows use the system highlight colours in both themes. Other rows follow the
            // theme, and rows tagged "placeholder" get gray text.
            if (e.Item?.Selected == true)
            {
                bgColor = SystemColors.Highlight;
                fgColor = SystemColors.HighlightText;
            }
            else
            {
                bgColor = isDarkTheme ? ThemeManager.CurrentColors.PanelColor : SystemColors.Window;
                fgColor = isDarkTheme ? ThemeManager.CurrentColors.ForegroundColor : SystemColors.WindowText;

                if (e.Item?.Tag as string == "placeholder")
                {
                    fgColor = isDarkTheme ? Color.FromArgb(128, 128, 128) : SystemColors.GrayText;
                }
            }

            using (var brush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            // In column 0, an item with an image key gets its star image centred in the cell. When
            // the key finds no image, the cell is left as background only.
            if (e.ColumnIndex == 0 && e.Item?.ImageKey != null && _starIcons != null)
            {
                var image = _starIcons.Images[e.Item.ImageKey];
                if (image != null)
                {
                    int x = e.Bounds.X + (e.Bounds.Width - image.Width) / 2;
                    int y = e.Bounds.Y + (e.Bounds.Height - image.Height) / 2;
                    e.Graphics.DrawImage(image, x, y, image.Width, image.Height);
                }
            }
            else
            {
                if (e.SubItem?.Text != null)
                {
                    var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter;
                    // Text is inset 2 pixels on each side and centred vertically, using the item's
                    // font or, failing that, the list's font.
                    var textBounds = new Rectangle(e.Bounds.X + 2, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height);

                    TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.Item?.Font ?? _deviceList.Font,
                        textBounds, fgColor, flags);
                }
            }

            // The focus rectangle is drawn only on the selected row that also has keyboard focus,
            // and on each of its cells in turn.
            if (e.Item?.Selected == true && e.ItemIndex == _deviceList.FocusedItem?.Index)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds);
            }
        }
    }
}
