/*
 * Shows a settings dialog for the default label template, the label printer and the auto-Enter
 * flag, all read from and written to a shared PeerScannerService. On construction, LoadData fills
 * the combo boxes from LabelPrintService and preselects the service's current defaults. Save first
 * copies the selections onto the service and only then calls SaveToConfig, which reads those same
 * service properties to write a JSON file and the assembly's appSettings. Cancel closes without
 * touching either.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Configuration;
using System.Web.Script.Serialization;

namespace MobileScanner.Views
{
    public partial class LabelSettingsWindow : Window
    {
        private readonly PeerScannerService? _scannerService;

        public LabelSettingsWindow(PeerScannerService scannerService)
        {
            InitializeComponent();
            _scannerService = scannerService;
            // Runs after InitializeComponent because it fills controls that the XAML creates.
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                // 1. Load Templates
                var templates = LabelPrintService.GetAvailableTemplates();
                CmbTemplate.ItemsSource = templates;
                if (templates.Count > 0)
                {
                    // An id of 0 or less counts as unset. A stored id that matches no template
                    // leaves the combo with no selection, and the first entry is not chosen in
                    // that case.
                    if (_scannerService != null && _scannerService.DefaultLabelTemplateId > 0)
                    {
                        CmbTemplate.SelectedValue = _scannerService.DefaultLabelTemplateId;
                    }
                    else
                    {
                        CmbTemplate.SelectedIndex = 0;
                    }
                }

                // 2. Load Printers
                var printers = LabelPrintService.GetInstalledPrinters();
                CmbPrinter.ItemsSource = printers;
                if (printers.Count > 0)
                {
                    // The saved printer is preselected only while it is still installed. If it has
                    // been removed, the first installed printer is chosen instead.
                    if (_scannerService != null && !string.IsNullOrWhiteSpace(_scannerService.DefaultLabelPrinter) && printers.Contains(_scannerService.DefaultLabelPrinter))
                    {
                        CmbPrinter.SelectedItem = _scannerService.DefaultLabelPrinter;
                    }
                    else
                    {
                        CmbPrinter.SelectedIndex = 0;
                    }
                }

                // 3. AutoPressEnter
                if (_scannerService != null)
                {
                    ChkAutoEnter.IsChecked = _scannerService.AutoPressEnter;
                }
            }
            catch (Exception ex)
            {
                // A failure skips the remaining steps, so later controls may stay empty, but the
                // dialog still opens.
                MessageBox.Show("Error loading settings: " + ex.Message);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_scannerService != null)
                {
                    // With no selection the service keeps its previous template id, and the
                    // printer below follows the same rule.
                    if (CmbTemplate.SelectedValue != null)
                    {
                        _scannerService.DefaultLabelTemplateId = Convert.ToInt64(CmbTemplate.SelectedValue);
                    }
                    if (CmbPrinter.SelectedItem != null)
                    {
                        _scannerService.DefaultLabelPrinter = Convert.ToString(CmbPrinter.SelectedItem)!;
                    }
                    // A null checkbox state counts as checked.
                    _scannerService.AutoPressEnter = ChkAutoEnter.IsChecked ?? true;

                    // Persist the settings next to the plugin
                    SaveToConfig();
                }

                // Shown also when the service is null and nothing was saved; a failed config write
                // throws and shows the error below instead.
                MessageBox.Show("Mobile Scanner & Label settings saved successfully!", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to two stores. A failure in the JSON file does not stop the appSettings write;
        /// the first failure is thrown once both were tried.
        /// </summary>
        private void SaveToConfig()
        {
            Exception? saveError = null;
            try
            {
                // 1. Save configMobileScanner.json in DLL folder
                try
                {
                    string pluginDir = Path.GetDirectoryName(this.GetType().Assembly.Location)!;
                    string jsonPath = Path.Combine(pluginDir, "configMobileScanner.json");
                    // Null service values are replaced by fixed defaults, so every key is always
                    // written.
                    var data = new Dictionary<string, object>
                    {
                        { "AutoPressEnter", _scannerService.AutoPressEnter },
                        { "ServerUrl", _scannerService.ServerBaseUrl ?? "http://localhost:5000" },
                        { "SignalingServer", _scannerService.SignalingServerHost ?? "0.peerjs.com" },
                        { "DefaultLabelTemplateId", _scannerService.DefaultLabelTemplateId },
                        { "DefaultLabelPrinter", _scannerService.DefaultLabelPrinter ?? "" }
                    };
                    var serializer = new JavaScriptSerializer();
                    string jsonStr = serializer.Serialize(data);
                    // WriteAllText replaces the whole file, so keys not in this dictionary are not
                    // kept.
                    File.WriteAllText(jsonPath, jsonStr);
                }
                catch (Exception ex) { saveError = ex; }

                // 2. Save appSettings in the plugin assembly's config
                var config = ConfigurationManager.OpenExeConfiguration(this.GetType().Assembly.Location);
                // Values are stored as strings, and the flag becomes "True" or "False" via
                // bool.ToString.
                SetAppSetting(config, "DefaultLabelTemplateId", _scannerService.DefaultLabelTemplateId.ToString());
                SetAppSetting(config, "DefaultLabelPrinter", _scannerService.DefaultLabelPrinter);
                SetAppSetting(config, "AutoPressEnter", _scannerService.AutoPressEnter.ToString());
                config.Save(ConfigurationSaveMode.Modified);
                // Drops the cached appSettings section so that a later read goes back to the saved
                // file.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex) { saveError ??= ex; }
            // Rethrowing lets BtnSave_Click show the error and keep the dialog open instead of
            // reporting success.
            if (saveError != null) throw saveError;
        }

        private void SetAppSetting(Configuration config, string key, string value)
        {
            // Checking first means an existing key is overwritten in place rather than added a
            // second time.
            if (config.AppSettings.Settings[key] != null)
            {
                config.AppSettings.Settings[key].Value = value;
            }
            else
            {
                config.AppSettings.Settings.Add(key, value);
            }
        }

        private void BtnManual_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied to the service or saved, since that happens only in BtnSave_Click.
            this.Close();
        }
    }
}
