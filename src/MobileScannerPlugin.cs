/*
 * Runs as a host plugin, exported through MEF as an IVisualPlugin, that relays barcodes scanned on
 * a phone to the host application. The constructor creates a PeerScannerService, applies settings
 * from a JSON file and then from the DLL's App.config, subscribes to the service's BarcodeScanned
 * event, creates the tray manager around the same service and finally starts it. Each barcode the
 * service reports is wrapped in a BarcodeManual PluginEventArgs and raised through
 * RaisePluginEvent. Proc and Func open the QR pairing window through the tray manager, and GetView
 * hands the shared service to a label settings window. Because the constructor swallows
 * exceptions, fields set after a failing step can stay null, and the later calls on them are
 * null-conditional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Dynamic;
using System.IO;
using System.Configuration;
using NLog;
using InventoryPlusPlugIn;

namespace MobileScanner
{
    /// <summary>
    /// Lớp Plugin chính triển khai interface IVisualPlugin.
    /// Chạy nền với Tray Icon và gửi barcode quét từ điện thoại về ứng dụng chủ (BarcodeManual).
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class MobileScannerPlugin : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Single service instance shared by the tray manager, the settings windows and the barcode
        /// handler; it is created in the constructor and disposed in Dispose.
        /// </summary>
        private PeerScannerService _scannerService;
        private TrayIconManager _trayManager;
        private string _name = "Mobile Scanner";
        private string _connection;
        private string _imagePath;

        #region IVisualPlugin Implementation

        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } }
        }

        public string Connection
        {
            get => _connection;
            set { if (_connection != value) { _connection = value; OnPropertyChanged("Connection"); } }
        }

        public string ImagePath
        {
            get => _imagePath;
            set { if (_imagePath != value) { _imagePath = value; OnPropertyChanged("ImagePath"); } }
        }

        /// <summary>
        /// The host always receives a null image from this plugin.
        /// </summary>
        public byte[] image => null;

        /// <summary>
        /// Builds a new list on every read; the plugin declares only the BarcodeManual type.
        /// </summary>
        public List<PluginType> Extention => new List<PluginType> { PluginType.BarcodeManual };

        public object param { get; set; }

        public int Permission => 3;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gửi sự kiện mã Barcode đã quét về cho ứng dụng chủ.
        /// </summary>
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        #endregion

        /// <summary>
        /// The order matters: configuration is written into the service before Start, and the
        /// BarcodeScanned handler is attached before Start, so both are in place once the service
        /// runs.
        /// </summary>
        public MobileScannerPlugin()
        {
            try
            {
                _logger.Info("Initializing Mobile Scanner Plugin (IVisualPlugin)...");
                // An empty ExpandoObject lets the host attach members to param dynamically.
                param = new ExpandoObject();

                _scannerService = new PeerScannerService();
                LoadConfigurations();

                _scannerService.BarcodeScanned += OnBarcodeScanned;

                // Khởi tạo Tray Icon chạy nền
                _trayManager = new TrayIconManager(_scannerService);

                // Khởi động Peer Network
                _scannerService.Start();

                _logger.Info("Mobile Scanner Plugin successfully initialized. Session ID: {0}", _scannerService.HostSessionId);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the host still gets an instance
                // even if it is only partly initialized.
                _logger.Error(ex, "Error in MobileScannerPlugin constructor");
            }
        }

        /// <summary>
        /// Đọc cấu hình từ configMobileScanner.json và App.config.
        /// </summary>
        private void LoadConfigurations()
        {
            try
            {
                // Config files are located beside the plugin DLL, not in the host's working
                // directory.
                string dllDir = Path.GetDirectoryName(GetType().Assembly.Location);
                string customConfigPath = Path.Combine(dllDir, "configMobileScanner.json");

                // Fallback sang config.json nếu configMobileScanner.json không tồn tại
                if (!File.Exists(customConfigPath))
                {
                    customConfigPath = Path.Combine(dllDir, "config.json");
                }

                // If neither JSON file exists, this step is skipped and only App.config values can
                // change the service defaults.
                if (File.Exists(customConfigPath))
                {
                    try
                    {
                        string json = File.ReadAllText(customConfigPath);
                        // Values arrive as objects, so each key goes through Convert; for example
                        // "DefaultLabelTemplateId": 12 becomes 12L. A value Convert rejects, such
                        // as "yes" for AutoPressEnter, throws into the inner catch and skips every
                        // key checked after it.
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var dict = serializer.Deserialize<Dictionary<string, object>>(json);
                        if (dict != null)
                        {
                            if (dict.ContainsKey("AutoPressEnter"))
                                _scannerService.AutoPressEnter = Convert.ToBoolean(dict["AutoPressEnter"]);

                            if (dict.ContainsKey("ServerUrl"))
                                _scannerService.ServerBaseUrl = Convert.ToString(dict["ServerUrl"]);

                            if (dict.ContainsKey("SignalingServer"))
                                _scannerService.SignalingServerHost = Convert.ToString(dict["SignalingServer"]);

                            if (dict.ContainsKey("DefaultLabelTemplateId"))
                                _scannerService.DefaultLabelTemplateId = Convert.ToInt64(dict["DefaultLabelTemplateId"]);

                            if (dict.ContainsKey("DefaultLabelPrinter"))
                                _scannerService.DefaultLabelPrinter = Convert.ToString(dict["DefaultLabelPrinter"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error reading configMobileScanner.json");
                    }
                }

                // Xử lý đọc file App.config của DLL cho các key bổ sung / dự phòng.
                var config = ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location);

                // App.config is read after the JSON file, so any non-blank, parseable value here
                // overrides it: JSON AutoPressEnter true with App.config "false" ends as false.
                // Missing, blank or unparseable entries leave the earlier value in place.
                string autoPressVal = GetAppSetting(config, "AutoPressEnter");
                // bool.TryParse accepts only "true" or "false" in any letter case; a value like
                // "1" is ignored.
                if (!string.IsNullOrWhiteSpace(autoPressVal) && bool.TryParse(autoPressVal, out bool autoPress))
                {
                    _scannerService.AutoPressEnter = autoPress;
                }

                string serverUrlVal = GetAppSetting(config, "ServerUrl");
                if (!string.IsNullOrWhiteSpace(serverUrlVal))
                {
                    _scannerService.ServerBaseUrl = serverUrlVal;
                }

                string signalingServerVal = GetAppSetting(config, "SignalingServer");
                if (!string.IsNullOrWhiteSpace(signalingServerVal))
                {
                    _scannerService.SignalingServerHost = signalingServerVal;
                }

                string defaultTemplateIdVal = GetAppSetting(config, "DefaultLabelTemplateId");
                // A non-numeric or out-of-range template id fails TryParse and keeps the previous
                // id.
                if (!string.IsNullOrWhiteSpace(defaultTemplateIdVal) && long.TryParse(defaultTemplateIdVal, out long tId))
                {
                    _scannerService.DefaultLabelTemplateId = tId;
                }

                string defaultPrinterVal = GetAppSetting(config, "DefaultLabelPrinter");
                if (!string.IsNullOrWhiteSpace(defaultPrinterVal))
                {
                    _scannerService.DefaultLabelPrinter = defaultPrinterVal;
                }
            }
            catch (Exception ex)
            {
                // This outer catch also covers failures in locating the DLL or opening its
                // configuration, which stop all remaining App.config keys.
                _logger.Error(ex, "Error reading MobileScanner App.config settings");
            }
        }

        /// <summary>
        /// Khi nhận được mã từ điện thoại, bắn thông báo ra cho ứng dụng chủ thông qua sự kiện IVisualPlugin.
        /// </summary>
        private void OnBarcodeScanned(object sender, string barcode)
        {
            // With no subscriber, the barcode is dropped without logging.
            if (RaisePluginEvent != null)
            {
                try
                {
                    dynamic eventParam = new ExpandoObject();
                    eventParam.Barcode = barcode; // Truyền barcode dưới tham số "Barcode"
                    // The same barcode string is stored under both Barcode and Received.
                    eventParam.Received = barcode; // Truyền thêm đề phòng các host đọc theo key "Received"

                    var arg = new PluginEventArgs
                    {
                        pluginType = PluginType.BarcodeManual,
                        param = eventParam
                    };

                    // Subscribers run synchronously on the thread that raised BarcodeScanned; any
                    // exception they throw is logged here and not passed back to the service.
                    RaisePluginEvent.Invoke(this, arg);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error raising PluginEvent for barcode {0}", barcode);
                }
            }
        }

        /// <summary>
        /// Khi ứng dụng chủ kích hoạt Proc().
        /// Mở cửa sổ QR Pairing.
        /// </summary>
        public void Proc()
        {
            // Does nothing if the tray manager was never created.
            _trayManager?.ShowQRPairingWindow();
        }

        /// <summary>
        /// Khi ứng dụng chủ truyền tham số vào Func(object parmIn).
        /// Nếu tham số khác null, mở cửa sổ QR Pairing.
        /// </summary>
        public void Func(object parmIn)
        {
            // Any non-null argument, whatever its type, opens the pairing window.
            if (parmIn != null)
            {
                _trayManager?.ShowQRPairingWindow();
            }
        }

        #region IVisualPlugin GetView methods

        /// <summary>
        /// Each call builds a new window bound to the plugin's existing service instance; the
        /// overload below ignores its argument and does the same.
        /// </summary>
        public object GetView()
        {
            return new Views.LabelSettingsWindow(_scannerService);
        }

        public object GetView(object paramIn)
        {
            return new Views.LabelSettingsWindow(_scannerService);
        }

        #endregion

        private string GetAppSetting(Configuration config, string key)
        {
            // The settings indexer yields null for a missing key; returning string.Empty lets
            // callers treat missing and blank entries alike through IsNullOrWhiteSpace.
            KeyValueConfigurationElement element = config.AppSettings.Settings[key];
            return element == null ? string.Empty : element.Value;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The tray manager is disposed before the service it was built on; if its Dispose throws,
        /// the service is not disposed and the error is only logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _trayManager?.Dispose();
                _scannerService?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing MobileScannerPlugin");
            }
        }
    }
}
