/*
 * Shows a pairing dialog with the host session id and a QR code of the host URL, and tracks
 * whether a phone is connected through two events on PeerScannerService. Both handlers marshal
 * onto the UI thread with Dispatcher.Invoke before touching controls. A connection starts a
 * five-second countdown that closes the window. A disconnection cancels the countdown and restores
 * the waiting text. OnClosed stops the timer and removes both handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using MobileScanner.Models;
using System.Web.Script.Serialization;

namespace MobileScanner.Views
{
    public partial class QRPairingWindow : Window
    {
        private readonly PeerScannerService? _scannerService;
        private DispatcherTimer? _autoCloseTimer;
        /// <summary>
        /// Seconds left in the countdown, reset to 5 at every start and shared with the tick
        /// handler.
        /// </summary>
        private int _autoCloseSeconds = 5;

        public QRPairingWindow(PeerScannerService scannerService)
        {
            InitializeComponent();
            _scannerService = scannerService;
            
            if (_scannerService != null)
            {
                TxtSessionId.Text = _scannerService.HostSessionId;
                GenerateQRCode(_scannerService.HostUrl);
                // The current state is applied before subscribing, so a phone that is already
                // connected starts the countdown at once.
                UpdateConnectionStatus(_scannerService.IsPhoneConnected);

                // Both handlers are removed in OnClosed; while they are attached, the service
                // holds a reference to this window.
                _scannerService.ConnectionStateChanged += OnConnectionStateChanged;
                _scannerService.StatusMessageChanged += OnStatusMessageChanged;
            }
        }

        private void OnStatusMessageChanged(object? sender, string msg)
        {
            // Invoke is synchronous, so the thread raising the event waits until the UI update has
            // run.
            Dispatcher.Invoke(() =>
            {
                // Messages are ignored once a phone is connected so they do not overwrite the
                // countdown text, and blank messages are ignored too.
                if (_scannerService != null && !_scannerService.IsPhoneConnected && !string.IsNullOrWhiteSpace(msg))
                {
                    TxtStatus.Text = msg;
                }
            });
        }

        private void OnConnectionStateChanged(object? sender, bool isConnected)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus(isConnected);
            });
        }

        private void StopAutoCloseTimer()
        {
            if (_autoCloseTimer != null)
            {
                _autoCloseTimer.Stop();
                _autoCloseTimer = null;
            }
        }

        private void StartAutoCloseTimer()
        {
            // Stopping first keeps repeated connect events from running two timers that would both
            // decrement the same counter and shorten the countdown.
            StopAutoCloseTimer();
            _autoCloseSeconds = 5;
            TxtStatus.Text = $"🟢 Connected! Closing in {_autoCloseSeconds}s...";

            _autoCloseTimer = new DispatcherTimer();
            _autoCloseTimer.Interval = TimeSpan.FromSeconds(1);
            _autoCloseTimer.Tick += (s, e) =>
            {
                // Trace: from 5 the ticks show 4, 3, 2 and 1, and the fifth tick reaches 0 and
                // closes the window, about five seconds after connecting.
                _autoCloseSeconds--;
                if (_autoCloseSeconds > 0)
                {
                    TxtStatus.Text = $"🟢 Connected! Closing in {_autoCloseSeconds}s...";
                }
                else
                {
                    // The timer is stopped before Close so that no further tick runs on the
                    // closing window.
                    StopAutoCloseTimer();
                    Close();
                }
            };
            _autoCloseTimer.Start();
        }

        private void UpdateConnectionStatus(bool isConnected)
        {
            if (isConnected)
            {
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2e, 0xcc, 0x71));
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x27, 0xae, 0x60));
                StartAutoCloseTimer();
            }
            else
            {
                StopAutoCloseTimer();
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf3, 0x9c, 0x12));
                TxtStatus.Text = "⚪ Waiting for connection...";
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd3, 0x54, 0x00));
            }
        }

        private void GenerateQRCode(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return;

                // Uses byte compaction, the lowest error-correction level and an automatic
                // version. AutoModule sizes the modules to fill the 220 by 220 area, and ShowText
                // hides the text line.
                var barcode = new XRBarCode
                {
                    Symbology = new QRCodeGenerator
                    {
                        CompactionMode = QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.L,
                        Version = QRCodeVersion.AutoVersion
                    },
                    AutoModule = true,
                    ShowText = false,
                    Text = text,
                    WidthF = 220,
                    HeightF = 220
                };

                var report = new XtraReport();
                report.Bands.Add(new DetailBand());
                report.Bands[0].Controls.Add(barcode);

                // The page matches the barcode size with zero margins, so the exported image holds
                // only the code.
                report.PaperKind = DXPaperKind.Custom;
                report.PageWidth = 220;
                report.PageHeight = 220;
                report.Margins = new DXMargins(0, 0, 0, 0);

                using (var ms = new MemoryStream())
                {
                    report.ExportToImage(ms, new ImageExportOptions { Format = DXImageFormat.Png });
                    ms.Position = 0;
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream in EndInit, so the bitmap no longer needs
                    // the stream once the using block disposes it.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    ImgQrCode.Source = bitmap;
                }
            }
            catch
            {
            }
        }

        private void BtnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_scannerService != null && !string.IsNullOrWhiteSpace(_scannerService.HostUrl))
                {
                    System.Windows.Clipboard.SetText(_scannerService.HostUrl);
                    MessageBox.Show("Mobile Scanner URL copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to copy URL: " + ex.Message);
            }
        }

        private void BtnManual_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs for every way the window closes, including the countdown, the button and the
            // title bar.
            StopAutoCloseTimer();
            if (_scannerService != null)
            {
                _scannerService.ConnectionStateChanged -= OnConnectionStateChanged;
                _scannerService.StatusMessageChanged -= OnStatusMessageChanged;
            }
            base.OnClosed(e);
        }
    }
}
