/*
 * Builds a resizable diagnostics window for one device address, runs network checks against that
 * address and writes each run's report into a read-only text box. Every button handler follows the
 * same pattern: it checks and sets the shared _isRunning flag, disables the buttons, awaits one or
 * more helpers that each return a block of text, then restores everything in a finally block, so
 * only one run proceeds at a time. The full test chains ping, TCP port probes, control API calls,
 * local interface listing, repeated pings for latency, and DNS, HTTP and gateway checks in a fixed
 * order with stepped progress values. A separate handler browses and resolves mDNS service types
 * through Zeroconf and builds an inventory keyed by address. The static font fields are chosen
 * once, when the type is first used, by probing the installed font families.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;
using Zeroconf;
using Consts = ixteVia.Models.AppConstants.NetworkDiagnosticsForm;

namespace ixteVia.UI
{
    /// <summary>
    /// Comprehensive network diagnostics and information form
    /// </summary>
    public class NetworkDiagnosticsForm : Form
    {
        /// <summary>
        /// Target address exactly as passed in. TCP and HTTP use it unparsed as a host string, and
        /// ping does so unless it parses as an address. The subnet and private-range checks parse
        /// it with IPAddress.Parse, and both return false when parsing throws.
        /// </summary>
        private readonly string _deviceIp;
        /// <summary>
        /// Optional existing controller. When it is null, the API test builds a short-lived
        /// controller for the same address and disposes it after one connectivity check, so only
        /// that check is reported in that case.
        /// </summary>
        private readonly DevialetController? _controller;
        
        // UI Controls
        private TextBox _resultsTextBox = null!;
        /// <summary>
        /// All control fields are assigned in SetupControls, which the constructor calls before any
        /// handler can run; the null! initializers only silence nullable warnings until then.
        /// </summary>
        private Button _runDiagnosticsButton = null!;
        private Button _pingTestButton = null!;
        private Button _portTestButton = null!;
        private Button _networkInfoButton = null!;
        private Button _zeroconfScanButton = null!;
        /// <summary>
        /// The Close button has no click handler; its DialogResult value closes the form when the
        /// form is shown modally.
        /// </summary>
        private Button _closeButton = null!;
        /// <summary>
        /// Hidden between runs. The full test sets fixed percentages on it, while the mDNS scan
        /// switches its style to Marquee.
        /// </summary>
        private ProgressBar _progressBar = null!;
        private Label _statusLabel = null!;
        /// <summary>
        /// Single-run guard shared by every handler: each returns at once while it is true, and
        /// each clears it in its own finally block. UpdateStatus pumps messages with DoEvents, so
        /// clicks can be dispatched in the middle of a run; this flag turns them into no-ops.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Created per scan by StartElapsedTimer and disposed and cleared by StopElapsedTimer, so
        /// it is null whenever no scan is running.
        /// </summary>
        private System.Windows.Forms.Timer? _elapsedTimer;
        /// <summary>
        /// Start of the current mDNS scan, read both by the timer ticks and by the total-time line
        /// written when the scan ends.
        /// </summary>
        private DateTime _scanStartTime;
        
        // Emoji font for proper display - with monospace fallback and ensure display
        private static readonly Font EmojiFont = GetBestEmojiFont(9);
        /// <summary>
        /// These fonts are static and created once for the type, so every instance of the form
        /// shares them; this class never disposes them.
        /// </summary>
        private static readonly Font EmojiButtonFont = GetBestEmojiFont(9, FontStyle.Bold);
        /// <summary>
        /// First installed family from a fixed monospace list. The results box starts with it, but
        /// UpdateResultsText switches the box to EmojiFont on its first successful write.
        /// </summary>
        private static readonly Font MonospaceEmojiFont = GetBestMonospaceFont(9);

        /// <summary>
        /// The order of steps matters: controls must exist before the theme pass walks the form,
        /// and the ThemeChanged subscription made here is the one Dispose removes.
        /// </summary>
        public NetworkDiagnosticsForm(string deviceIp, DevialetController? controller = null)
        {
            _deviceIp = deviceIp;
            _controller = controller;
            
            InitializeForm();
            SetupControls();
            
            // Apply theme
            ThemeManager.ApplyThemeToForm(this);
            // Removed again in Dispose; without that, the ThemeManager event would keep calling
            // into this form after it has been disposed.
            ThemeManager.ThemeChanged += OnThemeChanged;
            
            // Force emoji display fix after form loads
            this.Load += (sender, e) => {
                // Runs on Load, after the handle exists, so the check sees the button text as it
                // stands just before the form is first shown.
                FixEmojiDisplay();
            };
        }

        /// <summary>
        /// Fix emoji display issues by re-applying fonts and text
        /// </summary>
        private void FixEmojiDisplay()
        {
            // Only the full-test button is checked. Its text is replaced by a plain ASCII caption
            // in a bold regular font when the text holds a question mark or a replacement
            // character; any exception is logged as a warning so loading continues.
            try
            {
                // Check if emoji displayed correctly, if not use text fallback
                if (_runDiagnosticsButton.Text.Contains('?') || !IsEmojiDisplayingCorrectly(_runDiagnosticsButton.Text))
                {
                    // The test reads the stored Text string, so it reacts only to characters
                    // literally present in it, not to how the font draws them.
                    _runDiagnosticsButton.Text = "[TEST] Full Device Test";
                    _runDiagnosticsButton.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                }
            }
            catch (Exception ex)
            {
                LoggingService.Warning("NETWORK_DIAG", "Error fixing emoji display", ex);
            }
        }

        /// <summary>
        /// Check if emoji characters are displaying correctly
        /// </summary>
        private static bool IsEmojiDisplayingCorrectly(string text)
        {
            // Simple check for common emoji that might display as boxes
            return !text.Contains('?') && !text.Contains('�');
        }

        /// <summary>
        /// The title carries the device address. The minimum height of 400 stays above the fixed
        /// header, button and status strips together (60 + 70 + 60 = 190 pixels), leaving room for
        /// the fill panel.
        /// </summary>
        private void InitializeForm()
        {
            Text = $"Network Diagnostics - {_deviceIp}";
            Size = new Size(Consts.FORM_DEFAULT_WIDTH, Consts.FORM_DEFAULT_HEIGHT);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(Consts.FORM_MIN_WIDTH, Consts.FORM_MIN_HEIGHT);
            Icon = SystemIcons.Information;
        }

        /// <summary>
        /// Builds four panels that are laid out by docking. SuspendLayout and ResumeLayout bracket
        /// the work so layout runs once at the end instead of after each added control.
        /// </summary>
        private void SetupControls()
        {
            SuspendLayout();

            // Header panel with device info
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                Padding = new Padding(10, 5, 10, 5)
            };

            // Positioned absolutely inside the 60-pixel header, with the title at y 10 and the
            // subtitle at y 30 below it.
            var deviceLabel = new Label
            {
                Text = $"Network Diagnostics for {_deviceIp}",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 10)
            };

            var subtitleLabel = new Label
            {
                Text = "Diagnose network connectivity issues with your Devialet device and find information about your network",
                Font = new Font("Segoe UI", 9),
                AutoSize = true,
                Location = new Point(10, 30),
                ForeColor = SystemColors.GrayText
            };

            headerPanel.Controls.AddRange(new Control[] { deviceLabel, subtitleLabel });

            // Button panel
            var buttonPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 70,
                Padding = new Padding(10, 5, 10, 5)
            };

            // The newline in the caption puts the symbol on its own line above the label within
            // the 110 by 60 button.
            _runDiagnosticsButton = new Button
            {
                Text = "🧪\nFull Device Test",
                Size = new Size(110, 60),
                Location = new Point(10, 5),
                Font = EmojiButtonFont,
                UseVisualStyleBackColor = false
            };
            // Async lambda on a void event: the click returns to the message loop at the first
            // await, and RunFullDiagnosticsAsync catches its own exceptions, so none reach the
            // event.
            _runDiagnosticsButton.Click += async (_, __) => await RunFullDiagnosticsAsync();
            
            // Force text rendering on paint
            _runDiagnosticsButton.Paint += (sender, e) => {
                // Runs on every repaint. Once the text has been replaced it no longer contains a
                // question mark, so the swap happens at most once unless the text is set again.
                if (sender is Button btn && btn.Text.Contains('?'))
                {
                    // Replace turns the two question marks into the bracketed tag, giving the same
                    // caption FixEmojiDisplay uses.
                    btn.Text = "?? Full Device Test".Replace("??", "[TEST]"); // Fallback
                }
            };

            _pingTestButton = new Button
            {
                Text = "📡\nPing Test",
                Size = new Size(80, 60),
                Location = new Point(120, 5),
                Font = new Font("Segoe UI", 9f)
            };
            _pingTestButton.Click += async (_, __) => await RunPingTestAsync();

            _portTestButton = new Button
            {
                Text = "🔌\nPort Test",
                Size = new Size(80, 60),
                Location = new Point(200, 5),
                Font = new Font("Segoe UI", 9f)
            };
            _portTestButton.Click += async (_, __) => await RunPortTestAsync();

            // Buttons sit at fixed x offsets. The first three touch end to start (10 + 110 = 120,
            // 120 + 80 = 200), this one starts at 340, and the scan button at 440 ends at 560.
            _networkInfoButton = new Button
            {
                Text = "ℹ️\nNetwork Info",
                Size = new Size(100, 60),
                Location = new Point(340, 5),
                Font = new Font("Segoe UI", 9f)
            };
            _networkInfoButton.Click += async (_, __) => await GetNetworkInfoAsync();

            // Add the zeroconf button next to the basic network button
            _zeroconfScanButton = new Button
            {
                Text = "🔍\nScan Network",
                Size = new Size(120, 60),
                Location = new Point(440, 5),
                Font = EmojiButtonFont,
                UseVisualStyleBackColor = false
            };
            _zeroconfScanButton.Click += async (_, __) => await RunComprehensiveZeroconfScanAsync();

            buttonPanel.Controls.AddRange(new Control[] 
            { 
                _runDiagnosticsButton, _pingTestButton, _portTestButton, 
                _networkInfoButton, _zeroconfScanButton
            });

            // Results area
            var resultsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            // Every report replaces this text in full. The initial text is help that is shown only
            // until the first run.
            _resultsTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = MonospaceEmojiFont, // Use monospace emoji font for better consistency
                Text = "Click 'Full Device Test' to start network analysis...\r\n\r\nIndividual tests:\r\n📡 Ping Test - Basic connectivity check\r\n🔌 Port Test - Devialet API port availability\r\nℹ️ Network Info - Local network configuration\r\n\r\nResults will appear here..."
            };

            resultsPanel.Controls.Add(_resultsTextBox);

            // Status panel
            var statusPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = Consts.FOOTER_PANEL_HEIGHT,
                Padding = new Padding(10)
            };

            // Docked to the top of the status strip and hidden until a run makes it visible.
            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Height = 20,
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };

            // Sits at y 30, below the 20-pixel progress bar, so both can be shown at once.
            _statusLabel = new Label
            {
                Text = "Ready",
                AutoSize = true,
                Location = new Point(10, 30),
                Font = new Font("Segoe UI", 9f)
            };

            // The x position comes from the status panel's width before docking has sized it. The
            // bottom-right anchor then keeps the button's distance to that corner as the form
            // resizes.
            _closeButton = new Button
            {
                Text = "Close",
                Size = new Size(75, 25),
                Location = new Point(statusPanel.Width - 90, 25),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.OK
            };

            statusPanel.Controls.AddRange(new Control[] { _progressBar, _statusLabel, _closeButton });

            // Add all panels
            Controls.AddRange(new Control[] { resultsPanel, statusPanel, buttonPanel, headerPanel });

            // Docking is resolved from the last-added control to the first: the header, added
            // last, takes the top first, then the button strip below it, the status strip the
            // bottom, and the fill panel takes what remains. ResumeLayout(false) defers the layout
            // pass until the form needs one.
            ResumeLayout(false);
        }

        /// <summary>
        /// Run comprehensive network diagnostics
        /// </summary>
        private async Task RunFullDiagnosticsAsync()
        {
            // When another run holds _isRunning, this returns without any output or status change.
            if (_isRunning) return;
            
            _isRunning = true;
            SetButtonsEnabled(false);
            _progressBar.Visible = true;
            _progressBar.Value = 0;

            // The report is built in one StringBuilder and written to the box only in finally, so
            // nothing appears there until every step has finished or one has thrown; the progress
            // bar and status label carry the live feedback.
            var results = new StringBuilder();
            results.AppendLine($"🔍 NETWORK DIAGNOSTICS FOR {_deviceIp}");
            results.AppendLine("═══════════════════════════════════════");
            results.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            results.AppendLine();

            // Each helper catches its own exceptions and returns text, so this catch only sees
            // failures outside them, such as in UpdateStatus or the progress bar.
            try
            {
                // 1. Ping Test
                UpdateStatus("Running ping test...");
                // Progress moves in fixed steps (10, 30, 50, 70, 90, 95, then 100) set before each
                // step starts, not as each one finishes.
                _progressBar.Value = 10;
                results.AppendLine("1. PING TEST");
                results.AppendLine("─────────────");
                // Steps run strictly one after another. Each await resumes on the UI thread, so
                // the direct access to controls after it needs no marshalling.
                var pingResult = await TestPingAsync();
                results.AppendLine(pingResult);
                results.AppendLine();

                // 2. Port Connectivity Test
                UpdateStatus("Testing port connectivity...");
                _progressBar.Value = 30;
                results.AppendLine("2. PORT CONNECTIVITY TEST");
                results.AppendLine("─────────────────────────");
                var portResult = await TestPortConnectivityAsync();
                results.AppendLine(portResult);
                results.AppendLine();

                // 3. Devialet API Test
                UpdateStatus("Testing Devialet API...");
                _progressBar.Value = 50;
                results.AppendLine("3. DEVIALET API TEST");
                results.AppendLine("───────────────────");
                var apiResult = await TestDevialetApiAsync();
                results.AppendLine(apiResult);
                results.AppendLine();

                // 4. Network Configuration
                UpdateStatus("Gathering network information...");
                _progressBar.Value = 70;
                results.AppendLine("4. NETWORK CONFIGURATION");
                results.AppendLine("────────────────────────");
                var networkResult = await GetNetworkConfigurationAsync();
                results.AppendLine(networkResult);
                results.AppendLine();

                // 5. Performance Analysis
                UpdateStatus("Running performance tests...");
                _progressBar.Value = 90;
                results.AppendLine("5. PERFORMANCE ANALYSIS");
                results.AppendLine("───────────────────────");
                var performanceResult = await TestPerformanceAsync();
                results.AppendLine(performanceResult);
                results.AppendLine();

                // 6. Advanced Diagnostics
                UpdateStatus("Running advanced diagnostics...");
                _progressBar.Value = 95;
                results.AppendLine("6. ADVANCED DIAGNOSTICS");
                results.AppendLine("──────────────────────");
                var advancedResult = await RunAdvancedDiagnosticsAsync();
                results.AppendLine(advancedResult);
                results.AppendLine();

                _progressBar.Value = 100;
                results.AppendLine("═══ DIAGNOSTIC SUMMARY ═══");
                // The summary is fixed text and does not depend on the results above it.
                results.AppendLine(GenerateDetailedSummary());

                UpdateStatus("Diagnostics completed");
            }
            catch (Exception ex)
            {
                // The error line is added after whatever sections finished, so a partial report is
                // still shown.
                results.AppendLine($"❌ ERROR: {ex.Message}");
                UpdateStatus("Diagnostics failed");
                LoggingService.LogException(ex, "NETWORK_DIAG", "Full diagnostics failed");
            }
            finally
            {
                // The finally block writes the report before clearing the flag, so a click handled
                // during the write is still turned away.
                UpdateResultsText(results.ToString());
                _progressBar.Visible = false;
                SetButtonsEnabled(true);
                _isRunning = false;
            }
        }

        /// <summary>
        /// Run ping test only
        /// </summary>
        private async Task RunPingTestAsync()
        {
            // Same guard-and-restore pattern as the other single-test handlers, but with no
            // progress bar.
            if (_isRunning) return;
            
            _isRunning = true;
            SetButtonsEnabled(false);
            UpdateStatus("Running ping test...");

            try
            {
                var result = await TestPingAsync();
                // The section header and the result are joined by a line break the text box shows.
                UpdateResultsText($"=== PING TEST RESULTS ==={Environment.NewLine}{result}");
                UpdateStatus("Ping test completed");
            }
            catch (Exception ex)
            {
                UpdateResultsText($"Ping test failed: {ex.Message}");
                UpdateStatus("Ping test failed");
            }
            finally
            {
                SetButtonsEnabled(true);
                _isRunning = false;
            }
        }

        /// <summary>
        /// Run port connectivity test only
        /// </summary>
        private async Task RunPortTestAsync()
        {
            if (_isRunning) return;
            
            _isRunning = true;
            SetButtonsEnabled(false);
            UpdateStatus("Testing port connectivity...");

            try
            {
                // Runs only the port probes; the report replaces whatever the box showed before.
                var result = await TestPortConnectivityAsync();
                UpdateResultsText($"=== PORT CONNECTIVITY TEST ==={Environment.NewLine}{result}");
                UpdateStatus("Port test completed");
            }
            catch (Exception ex)
            {
                UpdateResultsText($"Port test failed: {ex.Message}");
                UpdateStatus("Port test failed");
            }
            finally
            {
                SetButtonsEnabled(true);
                _isRunning = false;
            }
        }

        /// <summary>
        /// Get network information only
        /// </summary>
        private async Task GetNetworkInfoAsync()
        {
            if (_isRunning) return;
            
            _isRunning = true;
            SetButtonsEnabled(false);
            UpdateStatus("Gathering network information...");

            try
            {
                // Runs only the interface listing and the subnet check.
                var result = await GetNetworkConfigurationAsync();
                UpdateResultsText($"=== NETWORK INFORMATION ==={Environment.NewLine}{result}");
                UpdateStatus("Network info gathered");
            }
            catch (Exception ex)
            {
                UpdateResultsText($"Network info gathering failed: {ex.Message}");
                UpdateStatus("Network info failed");
            }
            finally
            {
                SetButtonsEnabled(true);
                _isRunning = false;
            }
        }

        /// <summary>
        /// Test basic ping connectivity
        /// </summary>
        private async Task<string> TestPingAsync()
        {
            // Sends a single ICMP echo with a 5000 ms timeout. A non-success status, such as a
            // timeout, is reported along with a list of causes. An exception, for example from a
            // host string that cannot be resolved, becomes one failure line instead.
            var results = new StringBuilder();
            
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // An address is pinged as such: Mono resolves an address string by reverse lookup first.
                var reply = await (IPAddress.TryParse(_deviceIp, out var address) ? ping.SendPingAsync(address, 5000) : ping.SendPingAsync(_deviceIp, 5000));
                
                results.AppendLine($"Ping to {_deviceIp}:");
                results.AppendLine($"Status: {reply.Status}");
                
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    results.AppendLine($"Round-trip time: {reply.RoundtripTime}ms");
                    // The null-conditional leaves the TTL blank when the reply carries no Options.
                    results.AppendLine($"TTL: {reply.Options?.Ttl}");
                    results.AppendLine("✓ Device is reachable");
                }
                else
                {
                    results.AppendLine("✗ Device is not reachable");
                    results.AppendLine("Possible causes:");
                    results.AppendLine("� Device is powered off");
                    results.AppendLine("� Network connectivity issues");
                    results.AppendLine("� Firewall blocking ICMP");
                    results.AppendLine("� Invalid IP address");
                }
            }
            catch (Exception ex)
            {
                results.AppendLine($"✗ Ping failed: {ex.Message}");
            }

            return results.ToString();
        }

        /// <summary>
        /// Test connectivity to common Devialet ports
        /// </summary>
        private async Task<string> TestPortConnectivityAsync()
        {
            // Probes four TCP ports one after another, each with its own client, so the worst case
            // is about 4 × 3 s = 12 s.
            var results = new StringBuilder();
            var portsToTest = new[] { 80, 443, 8080, 1900 }; // HTTP, HTTPS, Alt HTTP, UPnP
            
            results.AppendLine("Testing Devialet device ports:");
            
            foreach (var port in portsToTest)
            {
                try
                {
                    using var client = new System.Net.Sockets.TcpClient();
                    // ConnectAsync is raced against a 3000 ms delay. When the delay wins, the
                    // pending connect is abandoned and the client is disposed at the end of the
                    // iteration.
                    var connectTask = client.ConnectAsync(_deviceIp, port);
                    var timeoutTask = Task.Delay(3000);
                    
                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                    
                    // Both conditions are needed. A refused connection also finishes first, but as
                    // a faulted task with Connected still false, so it takes the closed branch.
                    if (completedTask == connectTask && client.Connected)
                    {
                        results.AppendLine($"✓ Port {port}: Open");
                        
                        // Add port-specific information
                        var portInfo = port switch
                        {
                            80 => " (HTTP - Devialet IP Control API)",
                            443 => " (HTTPS - Secure communication)",
                            8080 => " (Alternative HTTP)",
                            1900 => " (UPnP/SSDP Discovery)",
                            _ => ""
                        };
                        
                        // Every port in the fixed list has its own arm, so the empty default is
                        // never used and each open port gets a description line.
                        if (!string.IsNullOrEmpty(portInfo))
                            results.AppendLine($"   {portInfo}");
                    }
                    else
                    {
                        results.AppendLine($"✗ Port {port}: Closed/Filtered");
                    }
                }
                catch
                {
                    // Any exception, such as from a host string that cannot be resolved, marks
                    // that port closed or filtered and moves on to the next port.
                    results.AppendLine($"✗ Port {port}: Closed/Filtered");
                }
            }

            return results.ToString();
        }

        /// <summary>
        /// Test Devialet API connectivity
        /// </summary>
        private async Task<string> TestDevialetApiAsync()
        {
            // There are three outcomes. With a controller, a positive connectivity check leads on
            // to source, status and volume queries, while a negative one prints possible causes.
            // Without a controller, only a temporary connectivity check runs.
            var results = new StringBuilder();
            
            if (_controller != null)
            {
                try
                {
                    // The follow-up queries run only after this check returns true, so an
                    // unreachable API does not produce a chain of errors.
                    var connectivity = await _controller.TestConnectivityAsync();
                    if (connectivity)
                    {
                        results.AppendLine("✓ Devialet API: Accessible");
                        
                        // Try to get additional info
                        try
                        {
                            // Sources and status share one catch, so a throw here skips status and
                            // volume. Volume has its own catch, so its failure still leaves the
                            // earlier lines.
                            var sources = await _controller.GetAllSourcesAsync();
                            results.AppendLine($"📡 Sources available: {sources.Count}");
                            
                            if (sources.Count > 0)
                            {
                                results.AppendLine("Available sources:");
                                // Take(5) caps the listing. With 8 sources, five are listed and
                                // the next line reports 3 more.
                                foreach (var source in sources.Take(5)) // Show first 5 sources
                                {
                                    results.AppendLine($"  • {source.Type} - {source.GetDefaultFriendlyName()}");
                                }
                                if (sources.Count > 5)
                                {
                                    results.AppendLine($"  ... and {sources.Count - 5} more sources");
                                }
                            }
                            
                            // Get device status
                            var status = await _controller.GetStatusAsync();
                            // A null status or a null state is shown as Unknown.
                            results.AppendLine($"📊 Device status: {status?.PlayingState ?? "Unknown"}");
                            
                            // Get volume
                            try
                            {
                                var volume = await _controller.GetVolumeAsync();
                                results.AppendLine($"🔊 Current volume: {volume}%");
                            }
                            catch (Exception volumeEx)
                            {
                                results.AppendLine($"🔊 Volume API: {volumeEx.Message}");
                            }
                        }
                        catch (Exception apiEx)
                        {
                            results.AppendLine($"📡 API partially accessible, some endpoints failed: {apiEx.Message}");
                        }
                    }
                    else
                    {
                        results.AppendLine("✗ Devialet API: Not accessible");
                        results.AppendLine("Possible causes:");
                        results.AppendLine("• Device not in IP control mode");
                        results.AppendLine("� Incorrect namespace configuration");
                        results.AppendLine("� Firmware version incompatibility");
                        results.AppendLine("� Authentication required");
                    }
                }
                catch (Exception ex)
                {
                    results.AppendLine($"✗ API test failed: {ex.Message}");
                }
            }
            else
            {
                results.AppendLine("⚠️ No controller available for API testing");
                results.AppendLine("Creating temporary controller for basic API test...");
                
                try
                {
                    // The using declaration disposes the temporary controller when the try block
                    // exits, after its one connectivity call.
                    using var tempController = new DevialetController(_deviceIp);
                    var connectivity = await tempController.TestConnectivityAsync();
                    results.AppendLine(connectivity ? "✓ Basic API connectivity: Success" : "✗ Basic API connectivity: Failed");
                }
                catch (Exception ex)
                {
                    results.AppendLine($"✗ Basic API test failed: {ex.Message}");
                }
            }

            return results.ToString();
        }

        /// <summary>
        /// Get local network configuration information
        /// </summary>
        private async Task<string> GetNetworkConfigurationAsync()
        {
            // Lists every interface that is up and not loopback, with its IPv4 addresses and
            // masks; IPv6 addresses are skipped. The only awaited work is the subnet check, which
            // runs on the thread pool.
            var results = new StringBuilder();
            
            try
            {
                // Get local network interfaces
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                
                results.AppendLine("Local Network Interfaces:");
                foreach (var ni in interfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && 
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        results.AppendLine($"• {ni.Name} ({ni.NetworkInterfaceType})");
                        
                        var ipProperties = ni.GetIPProperties();
                        foreach (var addr in ipProperties.UnicastAddresses)
                        {
                            // Only IPv4 entries are printed, because the mask shown next is an
                            // IPv4 mask.
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                results.AppendLine($"  IP: {addr.Address}");
                                results.AppendLine($"  Subnet: {addr.IPv4Mask}");
                            }
                        }
                    }
                }
                
                results.AppendLine();
                results.AppendLine($"Target device: {_deviceIp}");
                
                // Check if device is on same subnet
                var sameSubnet = await CheckSameSubnetAsync();
                // Shown as No/Unknown because CheckSameSubnetAsync also returns false when the
                // address does not parse or when the lookup throws.
                results.AppendLine($"Same subnet: {(sameSubnet ? "Yes" : "No/Unknown")}");
            }
            catch (Exception ex)
            {
                results.AppendLine($"Failed to get network info: {ex.Message}");
            }

            return results.ToString();
        }

        /// <summary>
        /// Test network performance
        /// </summary>
        private async Task<string> TestPerformanceAsync()
        {
            // Sends five echoes with a 2000 ms timeout and a 200 ms pause after each, reusing one
            // Ping object. Successful round-trip times feed the statistics, and failures only
            // count toward packet loss.
            var results = new StringBuilder();
            
            try
            {
                // Multiple ping tests to check latency and packet loss
                using var ping = new System.Net.NetworkInformation.Ping();
                var latencies = new List<long>();
                
                results.AppendLine("Running latency analysis (5 tests)...");
                
                for (int i = 0; i < 5; i++)
                {
                    // If this throws, the outer catch ends the whole loop. The per-test lines
                    // already written are kept, but no statistics are printed.
                    var reply = await (IPAddress.TryParse(_deviceIp, out var address) ? ping.SendPingAsync(address, 2000) : ping.SendPingAsync(_deviceIp, 2000));
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        latencies.Add(reply.RoundtripTime);
                        results.AppendLine($"  Test {i + 1}: {reply.RoundtripTime}ms");
                    }
                    else
                    {
                        results.AppendLine($"  Test {i + 1}: Failed ({reply.Status})");
                    }
                    
                    await Task.Delay(200); // Small delay between tests
                }
                
                results.AppendLine();
                
                if (latencies.Count > 0)
                {
                    // The average is a double, so the bands compare fractional values. For
                    // example, 4, 6 and 8 ms average 6.0, which falls in the under-15 band.
                    var avgLatency = latencies.Average();
                    var minLatency = latencies.Min();
                    var maxLatency = latencies.Max();
                    // Example: 3 successes out of 5 gives (5 − 3) / 5.0 × 100 = 40 percent. The
                    // 5.0 forces floating-point division, since integer division would give 0
                    // here.
                    var packetLoss = ((5 - latencies.Count) / 5.0) * 100;
                    
                    results.AppendLine("📈 Latency Statistics:");
                    results.AppendLine($"• Average: {avgLatency:F1}ms");
                    results.AppendLine($"• Minimum: {minLatency}ms");
                    results.AppendLine($"• Maximum: {maxLatency}ms");
                    results.AppendLine($"• Packet loss: {packetLoss:F0}%");
                    // Jitter here is the spread between the largest and smallest time. With 2, 4
                    // and 9 ms it reads 7 ms.
                    results.AppendLine($"• Jitter: {maxLatency - minLatency}ms");
                    results.AppendLine();
                    
                    // Performance assessment
                    if (avgLatency < 5)
                        results.AppendLine("🟢 Excellent connection quality (< 5ms)");
                    else if (avgLatency < 15)
                        results.AppendLine("🟡 Very good connection quality (< 15ms)");
                    else if (avgLatency < 50)
                        results.AppendLine("🟠 Good connection quality (< 50ms)");
                    else if (avgLatency < 100)
                        results.AppendLine("🔴 Fair connection quality (< 100ms)");
                    else
                        results.AppendLine("🔴 Poor connection quality (≥ 100ms)");
                    
                    // Any failed echo, even one out of five (20 percent), adds this warning.
                    if (packetLoss > 0)
                        results.AppendLine($"⚠️ Packet loss detected: {packetLoss:F0}%");
                    
                    // The warning needs a spread above 50 ms. Times of 3 and 53 ms give exactly
                    // 50, which does not trigger it.
                    if (maxLatency - minLatency > 50)
                        results.AppendLine("⚠️ High jitter detected - unstable connection");
                }
                else
                {
                    results.AppendLine("✗ Could not measure performance - no successful pings");
                    results.AppendLine("This indicates a serious connectivity issue");
                }
            }
            catch (Exception ex)
            {
                results.AppendLine($"✗ Performance test failed: {ex.Message}");
            }

            return results.ToString();
        }

        /// <summary>
        /// Check if device is on the same subnet as this machine
        /// </summary>
        private async Task<bool> CheckSameSubnetAsync()
        {
            // Walks the interfaces on the thread pool and returns true at the first IPv4 address
            // whose masked bytes all match the device's. Unlike the listing, loopback interfaces
            // are not excluded. Any exception, including a device string that does not parse,
            // yields false, as does an IPv6 device address, whose 16 bytes never match a 4-byte
            // local length.
            return await Task.Run(() =>
            {
                try
                {
                    var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(ni => ni.OperationalStatus == OperationalStatus.Up);
                    
                    foreach (var ni in interfaces)
                    {
                        var ipProperties = ni.GetIPProperties();
                        foreach (var addr in ipProperties.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                var localBytes = addr.Address.GetAddressBytes();
                                // Parsed again for every local address; a parse failure throws
                                // into the empty catch, so the result is false.
                                var deviceBytes = System.Net.IPAddress.Parse(_deviceIp).GetAddressBytes();
                                var mask = addr.IPv4Mask?.GetAddressBytes();
                                
                                // An address without a mask, or one whose length differs from the
                                // device's, is skipped instead of being compared.
                                if (mask != null && localBytes.Length == deviceBytes.Length)
                                {
                                    bool sameSubnet = true;
                                    for (int i = 0; i < 4; i++)
                                    {
                                        if ((localBytes[i] & mask[i]) != (deviceBytes[i] & mask[i]))
                                        {
                                            sameSubnet = false;
                                            break;
                                        }
                                    }
                                    if (sameSubnet) return true;
                                }
                            }
                        }
                    }
                }
                catch { }
                
                return false;
            });
        }

        /// <summary>
        /// Generate summary text
        /// </summary>
        private string GenerateSummary()
        {
            return "Review the diagnostic results above for detailed analysis.\n" +
                   "For additional support, check the Devialet support documentation.";
        }

        /// <summary>
        /// Enable/disable buttons
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            _runDiagnosticsButton.Enabled = enabled;
            _pingTestButton.Enabled = enabled;
            _portTestButton.Enabled = enabled;
            _networkInfoButton.Enabled = enabled;
        }

        /// <summary>
        /// Update status text on UI thread
        /// </summary>
        private void UpdateStatus(string status)
        {
            // Off the UI thread, a blocking Invoke reruns this method on the UI thread. DoEvents
            // then pumps pending messages so the label repaints during long runs. It can also
            // dispatch queued clicks, which the _isRunning guard turns away.
            if (InvokeRequired)
            {
                Invoke(new Action<string>(UpdateStatus), status);
                return;
            }

            _statusLabel.Text = status;
            Application.DoEvents(); // Allow UI to update
        }

        /// <summary>
        /// Handle theme changes
        /// </summary>
        private void OnThemeChanged(Models.ThemeColors colors)
        {
            // Marshals to the UI thread first, because the event may be raised from another
            // thread, then reapplies the theme to the whole form.
            if (InvokeRequired)
            {
                Invoke(new Action<Models.ThemeColors>(OnThemeChanged), colors);
                return;
            }

            ThemeManager.ApplyThemeToForm(this);
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The event is removed only on the disposing path, before the base class releases the
            // form.
            if (disposing)
            {
                ThemeManager.ThemeChanged -= OnThemeChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Run advanced diagnostics including detailed latency and bandwidth tests
        /// </summary>
        private async Task<string> RunAdvancedDiagnosticsAsync()
        {
            // Runs four independent sections, each in its own try, so a failing section still lets
            // the next one run: reverse DNS lookup, an HTTP GET of the root page, private-range
            // and gateway checks, then a one-ping quality estimate.
            var results = new StringBuilder();
            
            try
            {
                results.AppendLine("🔬 Running advanced network analysis...");
                results.AppendLine();
                
                // DNS Resolution Test
                results.AppendLine("DNS Resolution Test:");
                try
                {
                    // Given an address string, GetHostEntryAsync looks up names for that address;
                    // any failure is reported as a single line.
                    var hostEntry = await Dns.GetHostEntryAsync(_deviceIp);
                    results.AppendLine($"✓ Hostname: {hostEntry.HostName}");
                    if (hostEntry.Aliases.Length > 0)
                    {
                        results.AppendLine($"📋 Aliases:");
                        foreach (var alias in hostEntry.Aliases)
                        {
                            results.AppendLine($"  • {alias}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    results.AppendLine($"✗ DNS lookup failed: {ex.Message}");
                }
                
                results.AppendLine();
                
                // HTTP Response Analysis
                results.AppendLine("HTTP Response Analysis:");
                try
                {
                    // Creates a new HttpClient per call with a 10 s timeout. Any HTTP status,
                    // including error codes, counts as a response, because GetAsync does not throw
                    // on non-success codes.
                    using var httpClient = new System.Net.Http.HttpClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    
                    var response = await httpClient.GetAsync($"http://{_deviceIp}/");
                    results.AppendLine($"✓ HTTP Status: {(int)response.StatusCode} {response.StatusCode}");
                    
                    if (response.Headers.Server.Any())
                    {
                        results.AppendLine($"🖥️ Server: {string.Join(", ", response.Headers.Server)}");
                    }
                    
                    if (response.Content.Headers.ContentType != null)
                    {
                        results.AppendLine($"📄 Content-Type: {response.Content.Headers.ContentType}");
                    }
                    
                    // Check for Devialet-specific headers
                    foreach (var header in response.Headers)
                    {
                        // Header names are lowercased first, so any casing of the two substrings
                        // matches. Only the response headers are searched, not the content
                        // headers.
                        if (header.Key.ToLower().Contains("devialet") || 
                            header.Key.ToLower().Contains("phantom"))
                        {
                            results.AppendLine($"📡 {header.Key}: {string.Join(", ", header.Value)}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    results.AppendLine($"✗ HTTP analysis failed: {ex.Message}");
                }
                
                results.AppendLine();
                
                // Network Path Analysis
                results.AppendLine("Network Path Analysis:");
                try
                {
                    // This answers only whether the address lies in a private or link-local range,
                    // not whether the device is actually reachable.
                    var isLocalNetwork = await IsLocalNetworkDeviceAsync();
                    results.AppendLine(isLocalNetwork ? "🏠 Device is on local network" : "🌐 Device may be on remote network");
                    
                    // The gateway ping runs only when an IPv4 gateway was found; when none is
                    // found, this section prints nothing more.
                    var defaultGateway = GetDefaultGateway();
                    if (defaultGateway != null)
                    {
                        results.AppendLine($"🚪 Default Gateway: {defaultGateway}");
                        
                        // Test gateway connectivity
                        using var ping = new System.Net.NetworkInformation.Ping();
                        // Pings the gateway with a 2000 ms timeout; a success line includes its
                        // round-trip time.
                        var gatewayReply = await ping.SendPingAsync(defaultGateway, 2000);
                        results.AppendLine(gatewayReply.Status == System.Net.NetworkInformation.IPStatus.Success 
                            ? $"✓ Gateway reachable ({gatewayReply.RoundtripTime}ms)" 
                            : $"✗ Gateway not reachable ({gatewayReply.Status})");
                    }
                }
                catch (Exception ex)
                {
                    results.AppendLine($"✗ Network path analysis failed: {ex.Message}");
                }
                
                results.AppendLine();
                
                // Performance Estimation
                results.AppendLine("Connection Quality Estimation:");
                try
                {
                    var bandwidthEstimate = await EstimateBandwidthAsync();
                    results.AppendLine(bandwidthEstimate);
                }
                catch (Exception ex)
                {
                    results.AppendLine($"✗ Bandwidth test failed: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                results.AppendLine($"✗ Advanced diagnostics failed: {ex.Message}");
            }
            
            return results.ToString();
        }

        /// <summary>
        /// Check if device is on local network
        /// </summary>
        private async Task<bool> IsLocalNetworkDeviceAsync()
        {
            try
            {
                var deviceIp = IPAddress.Parse(_deviceIp);
                return await Task.Run(() =>
                {
                    var bytes = deviceIp.GetAddressBytes();
                    // 192.168.x.x, 10.x.x.x, 172.16-31.x.x are private ranges
                    return (bytes[0] == 192 && bytes[1] == 168) ||
                           (bytes[0] == 10) ||
                           (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                           (bytes[0] == 169 && bytes[1] == 254); // Link-local
                });
            }
            catch { return false; }
        }

        /// <summary>
        /// Get default gateway IP
        /// </summary>
        private IPAddress? GetDefaultGateway()
        {
            // Returns the first IPv4 gateway of the first interface, in enumeration order, that is
            // up, is not loopback and has one. With several adapters, that order decides which
            // gateway is used. Exceptions and the no-gateway case both give null.
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in interfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && 
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var gateways = ni.GetIPProperties().GatewayAddresses;
                        foreach (var gateway in gateways)
                        {
                            if (gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                return gateway.Address;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Estimate connection bandwidth/quality
        /// </summary>
        private async Task<string> EstimateBandwidthAsync()
        {
            // The estimate comes from one ping with a 1000 ms timeout; no data transfer is
            // measured.
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                
                // Quick latency test to estimate connection quality
                var reply = await (IPAddress.TryParse(_deviceIp, out var address) ? ping.SendPingAsync(address, 1000) : ping.SendPingAsync(_deviceIp, 1000));
                
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                    return "✗ Cannot estimate - device not responding";
                
                var latency = reply.RoundtripTime;
                
                // The relational patterns are tested top to bottom against the long round-trip
                // value: 0 ms gives the first band, 3 ms the second, 19 ms the third, 49 ms the
                // fourth, and 50 ms or more falls to the default.
                var quality = latency switch
                {
                    < 1 => "🟢 Excellent (Gigabit LAN)",
                    < 5 => "� Very Fast (Fast LAN)",
                    < 20 => "🟠 Good (Standard LAN/Fast WiFi)",
                    < 50 => "🟡 Moderate (WiFi/Slower network)",
                    _ => "🔴 Slow (Poor connection)"
                };
                
                return $"📈 Estimated Quality: {quality} (Based on {latency}ms latency)";
            }
            catch (Exception ex)
            {
                return $"✗ Estimation failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Generate improved detailed summary with actionable insights
        /// </summary>
        private string GenerateDetailedSummary()
        {
            // Fixed guidance text that is the same for every run, whatever the results were.
            var summary = new StringBuilder();
            
            summary.AppendLine("📋 DIAGNOSTIC SUMMARY:");
            summary.AppendLine("═══════════════════════");
            summary.AppendLine();
            
            summary.AppendLine("🎯 Quick Assessment:");
            summary.AppendLine("• Review the detailed results above for specific issues");
            summary.AppendLine("• Green checkmarks (✓) indicate successful tests");
            summary.AppendLine("• Red X marks (✗) indicate problems that need attention");
            summary.AppendLine("• Orange warnings (⚠️) indicate partial issues");
            summary.AppendLine();
            
            summary.AppendLine("🔧 Common Solutions:");
            summary.AppendLine("• If ping fails: Check device power and network cables");
            summary.AppendLine("• If ports are closed: Verify device is in IP control mode");
            summary.AppendLine("• If API fails: Check firmware version compatibility");
            summary.AppendLine("• If performance is poor: Check WiFi signal or network congestion");
            summary.AppendLine();
            
            summary.AppendLine("📞 Additional Support:");
            summary.AppendLine("• Devialet Support: Check device manual or support website");
            summary.AppendLine("• Network Issues: Contact your network administrator");
            summary.AppendLine("• Firmware Updates: Use the Devialet app to check for updates");
            
            return summary.ToString();
        }

        /// <summary>
        /// Ensure emoji characters display correctly
        /// </summary>
        private static string EnsureEmojiDisplay(string text)
        {
            // Replace symbols with their display emojis
            var emojiMap = new Dictionary<string, string>
            {
                {"🔍", "🔍"}, {"✓", "✅"}, {"✗", "❌"}, {"⚠️", "⚠️"}, {"📊", "📊"},
                {"🎵", "🎵"}, {"🔊", "🔊"}, {"🏠", "🏠"}, {"🌐", "🌐"}, {"🚪", "🚪"},
                {"📈", "📈"}, {"🟢", "🟢"}, {"🟡", "🟡"}, {"🟠", "🟠"}, {"🔴", "🔴"},
                {"🧪", "🚀"}, {"📡", "⚡"}, {"🔌", "🔬"}, {"ℹ️", "📋"}, {"🎯", "🖥️"},
                {"📱", "📄"}
            };
            
            // Swaps each key for its mapped string. Several entries map a symbol to itself, and no
            // replacement string is also a key, so each symbol changes at most once whatever the
            // enumeration order.
            var result = text;
            foreach (var (emoji, replacement) in emojiMap)
            {
                // Checking Contains before Replace avoids building a new string when the key is
                // absent.
                if (result.Contains(emoji))
                {
                    result = result.Replace(emoji, replacement);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Apply the matching emoji font to a control
        /// </summary>
        private void ApplyEmojiFont(Control control)
        {
            // Picks a font by control type. A button changes only when its text has a character
            // above 127, that is, any character outside ASCII.
            if (control is TextBox textBox)
            {
                textBox.Font = MonospaceEmojiFont; // Use monospace emoji font
            }
            else if (control is Label label)
            {
                label.Font = EmojiFont;
            }
            else if (control is Button btn)
            {
                // Only buttons containing non-ASCII characters get the emoji font
                if (btn.Text.Any(c => c > 127))
                {
                    btn.Font = EmojiButtonFont;
                }
            }
        }

        /// <summary>
        /// Update results text box with emoji fallbacks if needed
        /// </summary>
        private void UpdateResultsText(string results)
        {
            // Every report goes through here except the mDNS scan, which sets Text directly. The
            // normal path maps symbols through EnsureEmojiDisplay and switches the box to
            // EmojiFont. Only an ArgumentException or InvalidOperationException triggers the
            // fallback, which writes the unmapped report with symbols spelled as bracketed tags in
            // the default font and logs a warning.
            try
            {
                // First attempt: use original text with emojis
                var safeText = EnsureEmojiDisplay(results);
                _resultsTextBox.Font = EmojiFont;
                _resultsTextBox.Text = safeText;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.InvalidOperationException)
            {
                // Fallback: convert emojis to text equivalents
                _resultsTextBox.Font = SystemFonts.DefaultFont;
                _resultsTextBox.Text = results
                    .Replace("🔍", "[SEARCH]")
                    .Replace("✓", "[OK]")
                    .Replace("✗", "[FAIL]")
                    .Replace("⚠️", "[WARN]")
                    .Replace("📊", "[DATA]")
                    .Replace("🎵", "[MUSIC]")
                    .Replace("🔊", "[SOUND]")
                    .Replace("🏠", "[HOME]")
                    .Replace("🌐", "[WEB]")
                    .Replace("🚪", "[GATEWAY]")
                    .Replace("📈", "[CHART]")
                    .Replace("🟢", "[GREEN]")
                    .Replace("🟡", "[YELLOW]")
                    .Replace("🟠", "[ORANGE]")
                    .Replace("🔴", "[RED]")
                    .Replace("🧪", "[ROCKET]")
                    .Replace("📡", "[LIGHTNING]")
                    .Replace("🔌", "[MICROSCOPE]")
                    .Replace("ℹ️", "[CLIPBOARD]")
                    .Replace("🎯", "[SERVER]")
                    .Replace("📱", "[DOCUMENT]");
                
                // The wording logged depends on which of the two caught exception types occurred.
                var reason = ex is ArgumentException ? "Emoji font not available" : "UI operation failed";
                LoggingService.Warning("NETWORK_DIAG", $"{reason}, using text fallback", ex);
            }
        }

        /// <summary>
        /// Get the best available emoji font with fallbacks
        /// </summary>
        private static Font GetBestEmojiFont(float size, FontStyle style = FontStyle.Regular)
        {
            // Comprehensive list of emoji-supporting fonts for Windows
            var emojiFonts = new[]
            {
                "Segoe UI Emoji",     // Windows 10/11 primary emoji font
                "Apple Color Emoji",  // macOS emoji font
                "Noto Color Emoji",   // Google's emoji font
                "Twemoji Mozilla",    // Mozilla's emoji font
                "Segoe UI Symbol",    // Windows symbol font
                "Segoe UI",          // Windows default font (some emojis)
                "Arial Unicode MS"    // Fallback unicode font
            };
            
            // Creating a Font with a missing family does not throw; another family is substituted.
            // So the probe compares the created font's Name with the requested one and moves on
            // when they differ, disposing the probe font and returning a fresh one on a match.
            foreach (var fontName in emojiFonts)
            {
                try
                {
                    using var testFont = new Font(fontName, size, style);
                    if (testFont.Name.Equals(fontName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new Font(fontName, size, style);
                    }
                }
                catch
                {
                    // Font not available, try next
                }
            }
            
            // Ultimate fallback
            return new Font("Segoe UI", size, style);
        }

        /// <summary>
        /// Get the best available monospace emoji font 
        /// </summary>
        private static Font GetBestMonospaceFont(float size)
        {
            // The same probe is used without a style argument, so every candidate is tried in its
            // regular style.
            var monospaceFonts = new[]
            {
                "Consolas",           // Windows monospace
                "Courier New",        // Universal monospace
                "Lucida Console",     // Windows fallback
                "DejaVu Sans Mono"    // Cross-platform monospace
            };
            
            foreach (var fontName in monospaceFonts)
            {
                try
                {
                    using var testFont = new Font(fontName, size);
                    if (testFont.Name.Equals(fontName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new Font(fontName, size);
                    }
                }
                catch
                {
                    // Font not available, try next
                }
            }
            
            // Reached only when no listed family matched its own name; the result then depends on
            // whatever substitute the system supplies.
            return new Font("Courier New", size);
        }

        /// <summary>
        /// Run comprehensive Zeroconf/mDNS network scan to discover all emitting devices
        /// </summary>
        private async Task RunComprehensiveZeroconfScanAsync()
        {
            // Runs in two phases. BrowseDomainsAsync lists the advertised service types, which are
            // merged with a fixed list; then each type, in sorted order, is resolved with
            // ResolveAsync and the hosts are collected by address along with the types each one
            // answered.
            if (_isRunning) return;
            
            _isRunning = true;
            SetButtonsEnabled(false);
            _progressBar.Visible = true;
            // Marquee is used because the total number of steps is unknown until the first phase
            // finishes.
            _progressBar.Style = ProgressBarStyle.Marquee;
            
            // Start the elapsed time tracking
            _scanStartTime = DateTime.Now;
            // The timer starts before the first status line is written, so from here its ticks and
            // this method's messages share the status label.
            StartElapsedTimer();
            
            UpdateStatus("Running comprehensive network scan... (0s)");

            var results = new StringBuilder();
            results.AppendLine("🌐 COMPREHENSIVE NETWORK SCAN RESULTS");
            results.AppendLine("=====================================");
            results.AppendLine($"Scan started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            results.AppendLine();

            try
            {
                // This scan time is passed to every browse and resolve call. The types are
                // resolved one after another, so 31 predefined types at 5 s each already exceed
                // 2.5 minutes if each call waits its full time.
                var scanTimeout = TimeSpan.FromSeconds(5);
                
                // Phase 1: Use BrowseDomains to discover all available services
                results.AppendLine("🔍 Phase 1: Discovering available services via BrowseDomains...");
                // The set drops duplicate type names.
                var discoveredServices = new HashSet<string>();
                
                try
                {
                    var browseResults = await ZeroconfResolver.BrowseDomainsAsync(
                        scanTimeout,
                        retries: 2,
                        retryDelayMilliseconds: 2000
                    );
                    
                    // Each group's key is a service type and its elements are the hosts
                    // advertising it.
                    results.AppendLine($"   └─ Found {browseResults.Count()} advertised service types");
                    
                    foreach (var serviceGroup in browseResults)
                    {
                        var serviceType = serviceGroup.Key;
                        discoveredServices.Add(serviceType);
                        results.AppendLine($"      • {serviceType} ({serviceGroup.Count()} hosts)");
                    }
                    results.AppendLine();
                }
                catch (Exception browseEx)
                {
                    // A browse failure does not stop the scan; the fixed list alone is then
                    // resolved.
                    results.AppendLine($"   └─ ❌ BrowseDomains failed: {browseEx.Message}");
                    results.AppendLine("   Proceeding with predefined service list...");
                    results.AppendLine();
                }

                // Expand service types based on discoveries and common patterns
                var serviceTypes = new[]
                {
                    // Manufacturer-specific
                    "_devialet._tcp.local.",
                    "_phantom._tcp.local.",
                    
                    // Audio/streaming services
                    "_airplay._tcp.local.",
                    "_raop._tcp.local.",
                    "_rdlink._tcp.local.",
                    "_airdrop._tcp.local.",
                    
                    // Smart home services
                    "_homekit._tcp.local.",

                    
                    // Web and network services
                    "_http._tcp.local.",
                    "_https._tcp.local.",
                    "_ftp._tcp.local.",
                    "_ssh._tcp.local.",
                    "_telnet._tcp.local.",
                    
                    // Printing services
                    "_printer._tcp.local.",
                    "_ipp._tcp.local.",
                    "_scanner._tcp.local.",
                    
                    // IoT and smart device services
                    "_spotify-connect._tcp.local.",
                    "_googlecast._tcp.local.",
                    "_chromecast._tcp.local.",
                    "_mediaserver._tcp.local.",
                    "_daap._tcp.local.",
                    "_dpap._tcp.local.",
                    
                    // Remote management
                    "_rfb._tcp.local.", // VNC
                    
                    // Smart building services
                    "_hap._tcp.local.", // HomeKit Accessory Protocol
                    "_matter._tcp.local.", // Matter smart home standard
                    "_thread._tcp.local.", // Thread networking
                    
                    // Industrial/IoT
                    "_zigbee._tcp.local.",
                    "_upnp._tcp.local.",
                    "_ssdp._tcp.local.",
                    
                    // File sharing
                    "_nfs._tcp.local.",
                    "_smb._tcp.local.",
                    "_afpovertcp._tcp.local."
                };

                // Also include any service types discovered in BrowseDomains
                var allServiceTypes = new HashSet<string>(serviceTypes);
                // Types already in the fixed list are dropped by the set, so the count line can
                // add up to more than the final total; for example, 5 discovered including 2
                // predefined gives 5 + 31 listed but 34 scanned.
                foreach (var discoveredType in discoveredServices)
                {
                    allServiceTypes.Add(discoveredType);
                }

                // Convert back to array and sort for consistent output
                var finalServiceTypes = allServiceTypes.OrderBy(s => s).ToList();

                // Track all discovered hosts across all services
                var allDiscoveredHosts = new Dictionary<string, (string Name, HashSet<string> Services)>();

                results.AppendLine($"🔍 Phase 2: Scanning {finalServiceTypes.Count} service types with {scanTimeout.TotalSeconds}s timeout...");
                results.AppendLine($"   Including {discoveredServices.Count} discovered + {serviceTypes.Length} predefined services");
                results.AppendLine();

                // Scan each service type
                int serviceIndex = 0;
                foreach (var serviceType in finalServiceTypes)
                {
                    serviceIndex++;
                    // The elapsed timer rewrites the status each second, so this message and the
                    // timer's alternate.
                    UpdateStatus($"Scanning service {serviceIndex}/{finalServiceTypes.Count}: {serviceType}");
                    
                    try
                    {
                        results.AppendLine($"🔍 Scanning: {serviceType}");
                        
                        // Resolve the service
                        var hosts = await ZeroconfResolver.ResolveAsync(
                            serviceType, 
                            scanTimeout,
                            retries: 2
                        );
                        
                        if (hosts.Count == 0)
                        {
                            results.AppendLine("   └─ No devices found");
                        }
                        else
                        {
                            results.AppendLine($"   └─ Found {hosts.Count} device(s)");
                            
                            foreach (var host in hosts)
                            {
                                // Hosts are keyed by this address string, so entries found under
                                // several types are merged into one inventory line.
                                var ipAddress = host.IPAddress;
                                var displayName = host.DisplayName;
                                
                                // Track this discovery
                                if (!allDiscoveredHosts.ContainsKey(ipAddress))
                                {
                                    // The display name recorded for an address is the first one
                                    // seen for it; later names are ignored.
                                    allDiscoveredHosts[ipAddress] = (displayName, new HashSet<string>());
                                }
                                // The indexer returns a copy of the tuple, but its Services field
                                // still refers to the stored set, so Add updates the stored entry.
                                allDiscoveredHosts[ipAddress].Services.Add(serviceType);
                                
                                results.AppendLine($"      📱 {displayName} ({ipAddress})");
                                
                                // Show service details
                                foreach (var service in host.Services)
                                {
                                    // One port line is written for each service the host reported
                                    // under this type.
                                    results.AppendLine($"         ├─ Port: {service.Value.Port}");
                                    // The count printed is the number of entries in Properties;
                                    // the lines are skipped when it is null or empty.
                                    if (service.Value.Properties?.Any() == true)
                                    {
                                        results.AppendLine($"         ├─ Properties: {service.Value.Properties.Count} TXT records");
                                    }
                                }
                            }
                        }
                        results.AppendLine();
                    }
                    catch (Exception serviceEx)
                    {
                        results.AppendLine($"   └─ ❌ Error: {serviceEx.Message}");
                        results.AppendLine();
                    }

                    // Allow UI to update
                    Application.DoEvents();
                }

                // Summary section
                results.AppendLine();
                results.AppendLine("📊 DISCOVERY SUMMARY");
                results.AppendLine("==================");
                results.AppendLine($"Total unique devices found: {allDiscoveredHosts.Count}");
                results.AppendLine();

                if (allDiscoveredHosts.Count > 0)
                {
                    results.AppendLine("🎯 DEVICE INVENTORY:");
                    // Sorted by display name, so the order does not follow discovery or address
                    // order.
                    foreach (var kvp in allDiscoveredHosts.OrderBy(h => h.Value.Name))
                    {
                        var ip = kvp.Key;
                        var (name, services) = kvp.Value;
                        
                        // Determine device type based on services
                        string deviceType = "Unknown";
                        string deviceIcon = "📱";
                        
                        // The first matching rule wins and the tests are substring tests. A host
                        // with both a manufacturer type and a web type is classed by the earlier
                        // rule, and "_https" also matches the "http" test.
                        if (services.Any(s => s.Contains("devialet") || s.Contains("phantom")))
                        {
                            deviceType = "Devialet Device";
                            deviceIcon = "🔊";
                        }
                        else if (services.Any(s => s.Contains("airplay") || s.Contains("raop")))
                        {
                            deviceType = "AirPlay Device";
                            deviceIcon = "🎵";
                        }
                        else if (services.Any(s => s.Contains("printer") || s.Contains("ipp")))
                        {
                            deviceType = "Printer";
                            deviceIcon = "🖨️";
                        }
                        else if (services.Any(s => s.Contains("homekit") || s.Contains("hap")))
                        {
                            deviceType = "Smart Home Device";
                            deviceIcon = "🏠";
                        }
                        else if (services.Any(s => s.Contains("chromecast") || s.Contains("googlecast")))
                        {
                            deviceType = "Chromecast";
                            deviceIcon = "📺";
                        }
                        else if (services.Any(s => s.Contains("http") || s.Contains("https")))
                        {
                            deviceType = "Web Server";
                            deviceIcon = "🌐";
                        }
                        
                        results.AppendLine($"{deviceIcon} {name} ({ip}) - {deviceType}");
                        // Take(3) follows the set's enumeration order, which is not sorted. Both
                        // the tcp and udp suffixes are stripped for display.
                        results.AppendLine($"   Services: {string.Join(", ", services.Take(3).Select(s => s.Replace("._tcp.local.", "").Replace("._udp.local.", "")))}");
                        if (services.Count > 3)
                            results.AppendLine($"   ... and {services.Count - 3} more services");
                        results.AppendLine();
                    }

                    // Check if target device was found
                    var targetFound = allDiscoveredHosts.FirstOrDefault(h => h.Key == _deviceIp);
                    // FirstOrDefault on a dictionary yields a default pair with a null Key when
                    // nothing matches, which IsNullOrEmpty detects. The match is exact string
                    // equality, so the target must be written the same way Zeroconf reports the
                    // address.
                    if (!string.IsNullOrEmpty(targetFound.Key))
                    {
                        results.AppendLine("🎯 TARGET DEVICE FOUND:");
                        results.AppendLine($"   ✅ {targetFound.Value.Name} ({_deviceIp})");
                        results.AppendLine($"   Services: {targetFound.Value.Services.Count}");
                        results.AppendLine($"   Types: {string.Join(", ", targetFound.Value.Services.Select(s => s.Replace("._tcp.local.", "")))}");
                    }
                    else
                    {
                        results.AppendLine("⚠️  TARGET DEVICE NOT FOUND:");
                        results.AppendLine($"   The target device {_deviceIp} was not discovered via mDNS.");
                        results.AppendLine("   This could mean:");
                        results.AppendLine("   • The device doesn't advertise mDNS services");
                        results.AppendLine("   • The device is offline or unreachable");
                        results.AppendLine("   • Network restrictions prevent mDNS discovery");
                    }
                }
                else
                {
                    results.AppendLine("❌ No devices discovered via mDNS/Zeroconf.");
                    results.AppendLine("This could indicate:");
                    results.AppendLine("• Network isolation or firewall blocking mDNS traffic");
                    results.AppendLine("• No devices on the network advertise mDNS services");
                    results.AppendLine("• mDNS/Bonjour services are disabled");
                }

                results.AppendLine();
                results.AppendLine($"Scan completed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                results.AppendLine("=====================================");

                UpdateStatus($"Network scan complete - found {allDiscoveredHosts.Count} devices");
            }
            catch (Exception ex)
            {
                results.AppendLine($"❌ SCAN FAILED: {ex.Message}");
                // The stack trace is added to the report shown in the box, in addition to the log
                // entry.
                results.AppendLine($"Stack trace: {ex.StackTrace}");
                UpdateStatus("Network scan failed");
                LoggingService.Error("NETWORK_SCAN", "Comprehensive Zeroconf scan failed", ex);
            }
            finally
            {
                // Calculate and display total scan time
                StopElapsedTimer();
                // The timer has already stopped at this point, so no later tick can overwrite the
                // final status line.
                var totalTime = DateTime.Now - _scanStartTime;
                results.AppendLine();
                results.AppendLine($"⏱️ Total scan time: {totalTime.TotalSeconds:F1} seconds");
                
                _progressBar.Visible = false;
                // The full test's stepped values need the bar's own style back.
                _progressBar.Style = ProgressBarStyle.Continuous;
                SetButtonsEnabled(true);
                _isRunning = false;
                
                // Update the results text box with final results including timing
                _resultsTextBox.Text = results.ToString();
                // The report is written directly rather than through UpdateResultsText, so no
                // symbol mapping or font change is applied. This status line replaces the
                // found-devices message set at the end of the try block.
                UpdateStatus($"Network scan completed in {totalTime.TotalSeconds:F1}s");
            }
        }

        /// <summary>
        /// Start timer to show elapsed time during scan
        /// </summary>
        private void StartElapsedTimer()
        {
            // A Windows Forms timer ticks on the UI thread, so the handler updates the label
            // without marshalling; ticks arrive only while messages are pumped, between awaits or
            // during DoEvents.
            _elapsedTimer = new System.Windows.Forms.Timer();
            _elapsedTimer.Interval = 1000; // Update every second
            _elapsedTimer.Tick += (s, e) =>
            {
                var elapsed = DateTime.Now - _scanStartTime;
                // F0 rounds the elapsed seconds, so 12.6 s shows as 13s.
                UpdateStatus($"Running comprehensive network scan... ({elapsed.TotalSeconds:F0}s)");
            };
            _elapsedTimer.Start();
        }

        /// <summary>
        /// Stop the elapsed time timer
        /// </summary>
        private void StopElapsedTimer()
        {
            // The null check, together with clearing the field, makes a repeated call a no-op.
            if (_elapsedTimer != null)
            {
                _elapsedTimer.Stop();
                _elapsedTimer.Dispose();
                _elapsedTimer = null;
            }
        }
    }
}
