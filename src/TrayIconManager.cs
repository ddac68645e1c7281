/*
 * Shows a notification-area icon that reflects a phone scanner service's connection and scan
 * count, and opens the pairing, label-settings and manual views. The constructor starts a
 * background STA thread that builds the WinForms menu and NotifyIcon and then runs their message
 * loop. Service events arriving on other threads are marshalled onto that thread through the
 * context menu's handle. The WPF windows are queued on the WPF dispatcher captured at
 * construction. The icon image is redrawn on each update and the old one disposed, and Dispose
 * unsubscribes, tears down on the tray thread and ends its loop.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms; // Use WinForms NotifyIcon/ContextMenuStrip for proper, guaranteed visibility in the system tray
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using NLog;

namespace MobileScanner
{
    public class TrayIconManager : IDisposable
    {
        /// <summary>
        /// Frees the unmanaged handle that Bitmap.GetHicon creates; GenerateTrayIcon clones the
        /// icon before calling this.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(nint handle);

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// May be null; every use below checks for that first.
        /// </summary>
        private readonly PeerScannerService _scannerService;
        /// <summary>
        /// The tray fields are created on the tray thread and stay null until RunTrayMessageLoop
        /// reaches them, so updates arriving earlier skip those parts.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private ContextMenuStrip? _contextMenu;
        private ToolStripMenuItem? _statusMenuItem;
        private ToolStripMenuItem? _scanCountMenuItem;
        private Thread? _trayThread;
        /// <summary>
        /// WPF windows must be created on the WPF UI thread, not the tray thread, so they are
        /// queued here.
        /// </summary>
        private System.Windows.Threading.Dispatcher? _wpfDispatcher;
        /// <summary>
        /// Changed with Interlocked from scanner events and the reset click, and read on the tray
        /// thread when text and icon are redrawn.
        /// </summary>
        private int _scanCount = 0;
        /// <summary>
        /// Owned by this class: it is disposed when replaced in UpdateStatusUI and in Dispose.
        /// </summary>
        private Icon? _currentCustomIcon;
        /// <summary>
        /// Holds the previous connection state so the balloon appears only when the state goes from
        /// false to true.
        /// </summary>
        private bool _lastConnected = false;

        // track active pairing window to prevent multiple
        private static MobileScanner.Views.QRPairingWindow? _activePairingWindow;

        public TrayIconManager(PeerScannerService scannerService)
        {
            _scannerService = scannerService;

            // Capture the application's main WPF UI dispatcher, NOT the tray thread's internal Dispatcher
            _wpfDispatcher = Application.Current != null ? Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Spawn a dedicated background STA thread to host the WinForms NotifyIcon message loop
            _trayThread = new Thread(RunTrayMessageLoop);
            // WinForms UI and its message loop require a single-threaded apartment.
            _trayThread.SetApartmentState(ApartmentState.STA);
            // As a background thread, the tray loop does not keep the process alive after the main
            // threads end.
            _trayThread.IsBackground = true;
            _trayThread.Start();

            // The subscription happens after the thread starts, so events can arrive before the
            // menu exists; the null checks in UpdateStatusUI cover that gap.
            if (_scannerService != null)
            {
                _scannerService.ConnectionStateChanged += OnConnectionStateChanged;
                _scannerService.BarcodeScanned += OnBarcodeScanned;
            }
        }

        /// <summary>
        /// Builds the menu and icon on the tray thread, then blocks in Application.Run until
        /// Dispose calls ExitThread. An exception before Run is only logged, and the thread ends
        /// with no tray icon.
        /// </summary>
        private void RunTrayMessageLoop()
        {
            try
            {
                // 1. Create context menu (WinForms)
                _contextMenu = new ContextMenuStrip();
                // Made here so that InvokeRequired is true on other threads from now on.
                _ = _contextMenu.Handle;

                // Placeholder text; UpdateStatusUI overwrites it at the end of this method.
                _statusMenuItem = new ToolStripMenuItem("Status: Ready (inv-...)");
                // Disabled so the status line is shown as a label and cannot be clicked.
                _statusMenuItem.Enabled = false;
                _contextMenu.Items.Add(_statusMenuItem);

                _scanCountMenuItem = new ToolStripMenuItem("📊 Scanned: 0 items (Click to Reset)");
                // This runs on the tray thread, so the UpdateStatusUI call below redraws inline.
                // For example, after 12 scans the item and badge go back to 0.
                _scanCountMenuItem.Click += (s, e) => 
                {
                    Interlocked.Exchange(ref _scanCount, 0);
                    UpdateStatusUI(_scannerService != null && _scannerService.IsPhoneConnected);
                };
                _contextMenu.Items.Add(_scanCountMenuItem);
                _contextMenu.Items.Add(new ToolStripSeparator());

                var pairItem = new ToolStripMenuItem("📱 Connect Mobile Scanner (Show QR Code)");
                pairItem.Font = new Font(_contextMenu.Font, System.Drawing.FontStyle.Bold);
                pairItem.Click += (s, e) => 
                {
                    ShowQRPairingWindow();
                };
                _contextMenu.Items.Add(pairItem);

                var labelPrintItem = new ToolStripMenuItem("🏷️ Configure Label Printing & Printer");
                labelPrintItem.Click += (s, e) => 
                {
                    ShowLabelSettingsWindow();
                };
                _contextMenu.Items.Add(labelPrintItem);

                var autoEnterItem = new ToolStripMenuItem("Auto-press [ENTER] on Scan");
                autoEnterItem.CheckOnClick = true;
                // The initial Checked value is set before CheckedChanged is subscribed, so reading
                // the setting does not write it back to the service.
                autoEnterItem.Checked = _scannerService != null && _scannerService.AutoPressEnter;
                autoEnterItem.CheckedChanged += (s, e) => 
                {
                    if (_scannerService != null)
                    {
                        _scannerService.AutoPressEnter = autoEnterItem.Checked;
                    }
                };
                _contextMenu.Items.Add(autoEnterItem);

                _contextMenu.Items.Add(new ToolStripSeparator());

                var manualItem = new ToolStripMenuItem("📖 Open User Manual & Configuration Guide (HTML)...");
                manualItem.Font = new Font(_contextMenu.Font, System.Drawing.FontStyle.Bold);
                manualItem.Click += (s, e) =>
                {
                    OpenUserManual();
                };
                _contextMenu.Items.Add(manualItem);

                // 2. Initial icon & Generate dynamic state icon
                _currentCustomIcon = GenerateTrayIcon(false, 0);

                _notifyIcon = new NotifyIcon
                {
                    Text = "IPS Mobile Scanner: ⚪ Ready",
                    Icon = _currentCustomIcon ?? SystemIcons.Application,
                    ContextMenuStrip = _contextMenu,
                    Visible = true
                };

                // 3. Click handlers
                _notifyIcon.MouseClick += (s, e) =>
                {
                    // Only the left button opens pairing; the right button is left to the
                    // ContextMenuStrip.
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowQRPairingWindow();
                    }
                };

                _notifyIcon.BalloonTipClicked += (s, e) =>
                {
                    ShowQRPairingWindow();
                };

                _notifyIcon.Click += (s, e) =>
                {
                    // Click delivers an EventArgs; only a MouseEventArgs for the left button opens
                    // pairing.
                    if (e is System.Windows.Forms.MouseEventArgs me && me.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        ShowQRPairingWindow();
                    }
                };

                _notifyIcon.DoubleClick += (s, e) =>
                {
                    ShowQRPairingWindow();
                };

                // Replaces the placeholder menu text and tooltip with the real state before the
                // loop starts.
                UpdateStatusUI(_scannerService != null && _scannerService.IsPhoneConnected);

                // Start WinForms message loop on this thread
                System.Windows.Forms.Application.Run();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in TrayIcon message loop");
            }
        }

        /// <summary>
        /// Runs on whichever thread the service raises the event on. The increment is atomic, and
        /// the redraw is marshalled by UpdateStatusUI.
        /// </summary>
        private void OnBarcodeScanned(object? sender, string barcode)
        {
            Interlocked.Increment(ref _scanCount);
            UpdateStatusUI(_scannerService != null && _scannerService.IsPhoneConnected);
        }

        /// <summary>
        /// For example, false→true shows the balloon, true→true shows nothing, and true→false
        /// re-arms it for the next connection.
        /// </summary>
        private void OnConnectionStateChanged(object? sender, bool isConnected)
        {
            UpdateStatusUI(isConnected);

            // Fire notification when newly connected
            if (isConnected && !_lastConnected)
            {
                _lastConnected = true;

                ShowBalloonNotification("Mobile Scanner Connected",
                                       "Mobile phone is now connected and ready for scanning & label printing!");
            }
            else if (!isConnected)
            {
                _lastConnected = false;
            }
        }

        /// <summary>
        /// Marshals through the context menu's handle when called off the tray thread. The balloon
        /// shows for 3000 ms, and any failure is ignored.
        /// </summary>
        private void ShowBalloonNotification(string title, string text)
        {
            try
            {
                if (_notifyIcon != null && _notifyIcon.ContextMenuStrip != null && _notifyIcon.ContextMenuStrip.InvokeRequired)
                {
                    _notifyIcon.ContextMenuStrip.BeginInvoke((Action)(() =>
                    {
                        _notifyIcon?.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
                    }));
                }
                else
                {
                    _notifyIcon?.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects every text and icon change into one action that runs on the tray thread.
        /// BeginInvoke does not wait, so _scanCount is read when the action runs, not when it is
        /// queued.
        /// </summary>
        private void UpdateStatusUI(bool isConnected)
        {
            try
            {
                Action updateUi = () =>
                {
                    // 1. Update Menu Item text
                    if (_statusMenuItem != null && _scannerService != null)
                    {
                        // The service's HostSessionId is shown in both states so the session can
                        // be seen from the menu.
                        _statusMenuItem.Text = isConnected ? $"🟢 Phone Connected ({_scannerService.HostSessionId})" : $"⚪ Status: Ready ({_scannerService.HostSessionId})";
                    }

                    // Update scan count in context menu
                    if (_scanCountMenuItem != null)
                    {
                        _scanCountMenuItem.Text = $"📊 Scanned: {_scanCount} item(s) (Click to Reset)";
                    }

                    // 2. Update NotifyIcon
                    if (_notifyIcon != null)
                    {
                        // The new icon is assigned before the old one is disposed, so the
                        // NotifyIcon never holds a disposed icon.
                        var oldIcon = _currentCustomIcon;
                        _currentCustomIcon = GenerateTrayIcon(isConnected, _scanCount);
                        _notifyIcon.Icon = _currentCustomIcon ?? SystemIcons.Application;
                        if (oldIcon != null)
                        {
                            try { oldIcon.Dispose(); } catch { }
                        }

                        string text = isConnected ? $"IPS Mobile: 🟢 Connected ({_scanCount} scans)" : $"IPS Mobile Scanner: ⚪ Ready";
                        // Cut to 63 characters so assigning NotifyIcon.Text cannot fail on a long
                        // tooltip. Each emoji counts as two chars here.
                        if (text.Length > 63) text = text.Substring(0, 63);
                        _notifyIcon.Text = text;
                    }
                };

                // Before the menu or its handle exists, InvokeRequired is false and the action
                // runs inline on the calling thread.
                if (_contextMenu != null && _contextMenu.InvokeRequired)
                {
                    _contextMenu.BeginInvoke(updateUi);
                }
                else
                {
                    updateUi();
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws a 16x16 state icon. Returns a clone the caller owns and must dispose, or null when
        /// drawing fails.
        /// </summary>
        private Icon? GenerateTrayIcon(bool isConnected, int scanCount)
        {
            try
            {
                using (Bitmap bitmap = new Bitmap(16, 16))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        // Single-bit grid-fitted text keeps the tiny badge digits sharp on a 16x16
                        // bitmap instead of blurring them.
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                        g.Clear(Color.Transparent);

                        Color statusColor = isConnected ? Color.FromArgb(46, 204, 113) : Color.FromArgb(127, 140, 141);

                        // The scanner shape with a badge appears only when connected with at least
                        // one scan. Connected with 0 scans gives the phone with bars; disconnected
                        // with 40 scans gives a gray phone without a badge.
                        if (scanCount > 0 && isConnected)
                        {
                            // Draw scanner device icon
                            using (SolidBrush brushDevice = new SolidBrush(statusColor))
                            {
                                g.FillRectangle(brushDevice, 1, 1, 8, 14);
                            }
                            using (SolidBrush brushDark = new SolidBrush(Color.FromArgb(20, 24, 30)))
                            {
                                g.FillRectangle(brushDark, 2, 3, 6, 9); // Screen
                            }
                            using (Pen redPen = new Pen(Color.FromArgb(231, 76, 60), 1f))
                            {
                                g.DrawLine(redPen, 2, 7, 7, 7); // Laser
                            }

                            // Counter Overlay Badge (Dynamic size)
                            int badgeSize = (scanCount >= 100) ? 10 : 9;
                            int x = 16 - badgeSize;
                            int y = 0;

                            using (SolidBrush brushBadge = new SolidBrush(Color.FromArgb(230, 126, 34)))
                            using (Pen whiteOutline = new Pen(Color.White, 1f))
                            {
                                g.FillEllipse(brushBadge, x, y, badgeSize, badgeSize);
                                g.DrawEllipse(whiteOutline, x, y, badgeSize, badgeSize);
                            }

                            // Counts above 99 are capped for display; for example, 250 shows "99"
                            // on the size-10 badge.
                            string displayNum = scanCount > 99 ? "99" : scanCount.ToString();
                            // Two digits use the smaller 5.5pt font so they fit inside the badge.
                            using (Font font = new Font("Tahoma", displayNum.Length > 1 ? 5.5f : 6.5f, System.Drawing.FontStyle.Bold))
                            using (SolidBrush textBrush = new SolidBrush(Color.White))
                            {
                                var sf = new System.Drawing.StringFormat
                                {
                                    Alignment = System.Drawing.StringAlignment.Center,
                                    LineAlignment = System.Drawing.StringAlignment.Center
                                };
                                // The text box is widened by half a pixel on each side around the
                                // badge to centre the digits.
                                g.DrawString(displayNum, font, textBrush, new RectangleF(x - 0.5f, y - 0.5f, badgeSize + 1, badgeSize + 1), sf);
                            }
                        }
                        else
                        {
                            // Draw Mobile Phone Scanner Icon
                            using (SolidBrush brushPhone = new SolidBrush(statusColor))
                            {
                                g.FillRectangle(brushPhone, 3, 1, 10, 14);
                            }
                            using (SolidBrush brushDark = new SolidBrush(Color.FromArgb(20, 24, 30)))
                            {
                                g.FillRectangle(brushDark, 4, 3, 8, 9); // Screen
                            }

                            if (isConnected)
                            {
                                using (Pen greenPen = new Pen(Color.FromArgb(46, 204, 113), 1f))
                                {
                                    g.DrawLine(greenPen, 5, 5, 5, 10);
                                    g.DrawLine(greenPen, 7, 5, 7, 10);
                                    g.DrawLine(greenPen, 9, 5, 9, 10);
                                    g.DrawLine(greenPen, 11, 5, 11, 10);
                                }
                                using (Pen redPen = new Pen(Color.FromArgb(231, 76, 60), 1f))
                                {
                                    g.DrawLine(redPen, 4, 7, 11, 7);
                                }
                            }
                            else
                            {
                                using (Pen grayPen = new Pen(Color.FromArgb(189, 195, 199), 1f))
                                {
                                    g.DrawLine(grayPen, 6, 6, 10, 6);
                                    g.DrawLine(grayPen, 6, 9, 10, 9);
                                }
                            }
                        }

                        // Convert bitmap to icon handle
                        IntPtr hIcon = bitmap.GetHicon();
                        // GetHicon creates an unmanaged handle that Icon.FromHandle does not take
                        // ownership of. Cloning first gives an independent Icon, so the handle can
                        // be destroyed at once and the caller owns only the clone.
                        Icon customIcon = Icon.FromHandle(hIcon).Clone() as Icon;
                        DestroyIcon(hIcon); // Free icon handle memory
                        return customIcon;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error generating dynamic tray icon");
                return null;
            }
        }

        /// <summary>
        /// Can be called from any thread; the work is queued on the WPF dispatcher. The premium
        /// check runs before anything else. A loaded existing window is restored and focused, and
        /// otherwise a new one is created.
        /// </summary>
        public void ShowQRPairingWindow()
        {
            try
            {
                (_wpfDispatcher ?? (Application.Current != null ? Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher)).BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Check for Premium license before allowing to show the QR pairing
                        if (!PeerScannerService.IsPremiumSubscription())
                        {
                            MessageBox.Show("Mobile Scanner Companion is a Premium feature.\n" +
                                            "Please upgrade your subscription to Premium to use mobile wireless barcode scanning and printing.",
                                            "Premium Subscription Required",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                            return;
                        }

                        if (_activePairingWindow != null && _activePairingWindow.IsLoaded)
                        {
                            if (_activePairingWindow.WindowState == WindowState.Minimized)
                            {
                                _activePairingWindow.WindowState = WindowState.Normal;
                            }
                            _activePairingWindow.Activate();
                            _activePairingWindow.Focus();
                        }
                        else
                        {
                            _activePairingWindow = new MobileScanner.Views.QRPairingWindow(_scannerService);
                            _activePairingWindow.Closed += (s, e) =>
                            {
                                _activePairingWindow = null;
                            };

                            // Setting Topmost on and then off brings the new window in front of
                            // other applications once without keeping it on top.
                            _activePairingWindow.Topmost = true;
                            _activePairingWindow.Show();
                            _activePairingWindow.Activate();
                            _activePairingWindow.Focus();
                            _activePairingWindow.Topmost = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error creating/showing QRPairingWindow");
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening QR Pairing window");
            }
        }

        /// <summary>
        /// Uses the same dispatcher queuing and premium check as pairing. ShowDialog blocks this
        /// dispatcher callback until the dialog closes, and no existing dialog is reused.
        /// </summary>
        public void ShowLabelSettingsWindow()
        {
            try
            {
                (_wpfDispatcher ?? (Application.Current != null ? Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher)).BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Check for Premium license
                        if (!PeerScannerService.IsPremiumSubscription())
                        {
                            MessageBox.Show("Mobile Scanner Configuration is available for Premium subscriptions only.",
                                            "Premium Subscription Required",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                            return;
                        }

                        var win = new MobileScanner.Views.LabelSettingsWindow(_scannerService);
                        win.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error creating/showing LabelSettingsWindow");
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening Label Settings window");
            }
        }

        /// <summary>
        /// Static, so it works without an instance. It tries the candidate paths in order and opens
        /// the first existing file. If none exists it shows a message, and errors go only to the
        /// console.
        /// </summary>
        public static void OpenUserManual()
        {
            try
            {
                // Search common paths for the compiled HTML
                var paths = new[]
                {
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(TrayIconManager).Assembly.Location), "MobileScanner_UserManual.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "MobileScanner_UserManual.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MobileScanner_UserManual.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "MobileScanner", "MobileScanner_UserManual.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "MobileScanner_UserManual.html"),
                    @"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\MobileScanner\MobileScanner_UserManual.html"
                };

                foreach (var p in paths)
                {
                    if (System.IO.File.Exists(p))
                    {
                        // UseShellExecute makes the shell open the HTML file with its associated
                        // program instead of trying to run it as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = p,
                            UseShellExecute = true
                        });
                        return;
                    }
                }

                // A WinForms message box is used because this can be called from the tray thread,
                // which has no WPF dispatcher.
                System.Windows.Forms.MessageBox.Show("Mobile Scanner User Manual (MobileScanner_UserManual.html) not found.", "User Manual", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error opening MobileScanner_UserManual.html: " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribes first so no event reaches a half-disposed object. The rest runs on the tray
        /// thread, where the tray objects live and ExitThread ends its message loop.
        /// </summary>
        public void Dispose()
        {
            if (_scannerService != null)
            {
                _scannerService.ConnectionStateChanged -= OnConnectionStateChanged;
                _scannerService.BarcodeScanned -= OnBarcodeScanned;
            }

            try
            {
                // Invoke waits while Dispose runs again on the tray thread. On that pass the
                // unsubscribing above repeats harmlessly, because removing an absent handler does
                // nothing.
                if (_contextMenu != null && _contextMenu.InvokeRequired)
                {
                    _contextMenu.Invoke(new Action(Dispose));
                    return;
                }

                if (_currentCustomIcon != null)
                {
                    try { _currentCustomIcon.Dispose(); } catch { }
                    _currentCustomIcon = null;
                }

                if (_notifyIcon != null)
                {
                    // Hiding before Dispose removes the icon from the notification area at once.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                _contextMenu?.Dispose();
                // Ends the Application.Run loop on this thread, which is the tray thread, so
                // RunTrayMessageLoop returns and the thread exits.
                System.Windows.Forms.Application.ExitThread();
            }
            catch { }
        }
    }
}
