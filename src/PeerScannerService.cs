/*
 * Runs a PeerJS host peer inside an offscreen WebView2 so a phone can reach this desktop
 * application over WebRTC, then turns the phone's messages into typed barcodes, item lookups,
 * label prints and stock-audit grid updates. Start queues InitializeHeadlessPeerHostAsync on the
 * WPF dispatcher. That method loads an HTML page holding the PeerJS script, the session ID and the
 * signaling settings, and the page posts {type, data} JSON back. OnWebMessageReceived tracks the
 * phone's connection state and hands phone_data to HandlePayload, which routes each payload by its
 * Type to a handler. Handlers reply through SendPayload, which calls sendPayloadToPhone inside the
 * page on the same dispatcher. Host-application types are reached only by reflection on type and
 * member names, so a missing type or member leaves a default value in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MobileScanner.Models;
using Newtonsoft.Json;
using NLog;

namespace MobileScanner
{
	/// <summary>
	/// Service responsible for registering a peer-to-peer WebRTC host session using PeerJS inside a
	/// headless WPF-embedded invisible WebView2 container. This eliminates the need for static IP address
	/// configurations and port forwarding, allowing mobile phones to connect remotely from anywhere.
	/// </summary>
	public class PeerScannerService : IDisposable
	{
		/// <summary>
		/// Static and shared by all instances; the static helpers and IsPremiumSubscription log
		/// through it too.
		/// </summary>
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Cached peerjs.min.js source read from the embedded resources.
		/// </summary>
		private static string _cachedPeerJsScript = null;

		/// <summary>
		/// Event fired when the peer connection state changes.
		/// </summary>
		public event EventHandler<bool>? ConnectionStateChanged;

		/// <summary>
		/// Event fired when a new text/status message is received.
		/// </summary>
		public event EventHandler<string>? StatusMessageChanged;

		/// <summary>
		/// Event fired when a barcode is received and keystrokes are injected.
		/// </summary>
		public event EventHandler<string>? BarcodeScanned;

		/// <summary>
		/// Unique peer session identifier for PeerJS hosting.
		/// </summary>
		public string? HostSessionId { get; private set; }

		/// <summary>
		/// Remote scanner URL for the current session.
		/// </summary>
		public string? HostUrl { get; private set; }

		/// <summary>
		/// Whether a mobile phone is connected to the active PeerJS session.
		/// </summary>
		public bool IsConnected => IsPhoneConnected;

		/// <summary>
		/// Whether a mobile phone is connected.
		/// </summary>
		public bool IsPhoneConnected { get; private set; }

		/// <summary>
		/// Default server base URL for remote scanner.
		/// </summary>
		public string ServerBaseUrl { get; set; } = "https://scanner.example/remote-scanner";

		/// <summary>
		/// Public signaling server host. Defaults to PeerJS public cloud.
		/// </summary>
		public string SignalingServerHost { get; set; } = "0.peerjs.com";

		/// <summary>
		/// Public signaling server port.
		/// </summary>
		public int SignalingServerPort { get; set; } = 443;

		/// <summary>
		/// Public signaling server path.
		/// </summary>
		public string SignalingServerPath { get; set; } = "/";

		/// <summary>
		/// Whether the signaling server connection uses secure TLS (wss://).
		/// </summary>
		public bool SignalingSecure { get; set; } = true;

		/// <summary>
		/// Whether to automatically inject an ENTER keystroke after a barcode scan is received.
		/// </summary>
		public bool AutoPressEnter { get; set; } = true;

		/// <summary>
		/// Default label template ID to print when triggered from mobile.
		/// </summary>
		public long DefaultLabelTemplateId { get; set; } = 0;

		/// <summary>
		/// Default printer to print labels when triggered from mobile.
		/// </summary>
		public string DefaultLabelPrinter { get; set; } = "";

		/// <summary>
		/// Default number of label copies. Defaults to 1.
		/// </summary>
		public int DefaultLabelCopies { get; set; } = 1;

		/// <summary>
		/// True from the start of host initialization until the page reports peer_open,
		/// initialization fails, or Stop runs; Start checks it to ignore repeated calls while a
		/// host is being built.
		/// </summary>
		private bool _isConnecting = false;
		private bool _isDisposed = false;
		/// <summary>
		/// The WebView and its hosting window are created together in
		/// InitializeHeadlessPeerHostAsync and released together by Stop or the failure path;
		/// SendPayload does nothing while the WebView is null.
		/// </summary>
		private WebView2? _headlessWebView = null;
		private HwndSource? _headlessHwndSource = null;
		/// <summary>
		/// Captured in Start; SendPayload, HandleAuditSync and Stop prefer it, so WebView calls and
		/// grid changes run on the thread that created the WebView.
		/// </summary>
		private System.Windows.Threading.Dispatcher? _wpfDispatcher = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="PeerScannerService"/> class.
		/// </summary>
		public PeerScannerService()
		{
			// The ID is built once per instance, so each Start on the same instance registers the
			// same peer ID and gives the phone the same session URL.
			InitializeSessionId();
		}

		/// <summary>
		/// Checks whether the current Inventory Plus subscription is a Premium membership.
		/// </summary>
		/// <returns>True if Premium subscription, otherwise false.</returns>
		public static bool IsPremiumSubscription()
		{
			// Any reflection failure is logged and the method falls through to true, so it returns
			// false only when the installation is registered and GetMembershipType returns text
			// other than "Premium". Examples: registered with "premium" gives true because case is
			// ignored; registered with "Basic" gives false; registered but GetMembershipType
			// missing gives true.
			try
			{
				// 1. Check Inventory Plus registration state
				Type? utilityType = Type.GetType("InventoryPlus.Library.Utility, InventoryPlus") ??
					AppDomain.CurrentDomain.GetAssemblies()
						.Select(a => a.GetType("InventoryPlus.Library.Utility"))
						.FirstOrDefault(t => t != null);

				// Stays false when the Utility type, its Instance or its IsRegistered property
				// cannot be found, and that leads to the early true return below.
				bool isRegistered = false;
				if (utilityType != null)
				{
					// Instance is read as a static property and IsRegistered from that object; if
					// Instance is null, reading an instance property on null throws, and the catch
					// turns that into true.
					var instance = utilityType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
					var isReg = utilityType.GetProperty("IsRegistered", BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance);
					// Convert.ToBoolean accepts a bool or the strings "True"/"False" in any case.
					if (isReg != null)
						isRegistered = Convert.ToBoolean(isReg);
				}

				// Unregistered installations are treated as premium.
				if (!isRegistered)
					return true;

				// 2. Check explicit Membership Type property via RegisterInventoryPlus
				Type? registerType = Type.GetType("InventoryPlus.Library.RegisterInventoryPlus, InventoryPlus") ??
					AppDomain.CurrentDomain.GetAssemblies()
						.Select(a => a.GetType("InventoryPlus.Library.RegisterInventoryPlus"))
						.FirstOrDefault(t => t != null);

				if (registerType != null)
				{
					var getMembershipMethod = registerType.GetMethod("GetMembershipType", BindingFlags.Public | BindingFlags.Static);
					if (getMembershipMethod != null)
					{
						var res = getMembershipMethod.Invoke(null, null);
						if (res != null)
						{
							// For an enum result, ToString gives the member name, which is then
							// compared without regard to case.
							string membership = res.ToString()!;
							return membership.Equals("Premium", StringComparison.OrdinalIgnoreCase);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "Error checking Premium Subscription type");
			}

			// Defaults to true when the membership type cannot be determined
			return true;
		}

		/// <summary>
		/// Builds HostSessionId as "inv-", the lowercase letters and digits of the serial, "-",
		/// then 32 lowercase hex characters from 16 random bytes. HostUrl carries that ID,
		/// URL-escaped, in the session query. Example: serial "AB-12 x" becomes "ab12x", giving
		/// "inv-ab12x-" followed by the hex part.
		/// </summary>
		private void InitializeSessionId()
		{
			try
			{
				// 1. Get unique hardware serial via runtime reflection
				string? serial = null;
				// This inner catch swallows reflection errors, so a failing serial lookup falls
				// back to the machine name instead of reaching the outer error path.
				try
				{
					Type? registerType = Type.GetType("InventoryPlus.Library.RegisterInventoryPlus, InventoryPlus") ??
						AppDomain.CurrentDomain.GetAssemblies()
							.Select(a => a.GetType("InventoryPlus.Library.RegisterInventoryPlus"))
							.FirstOrDefault(t => t != null);

					if (registerType != null)
					{
						var getSerialMethod = registerType.GetMethod("getSerial", BindingFlags.Public | BindingFlags.Static);
						if (getSerialMethod != null)
						{
							serial = getSerialMethod.Invoke(null, null) as string;
						}
					}
				}
				catch { }

				// 2. Fallback to machine name if serial is missing
				if (string.IsNullOrWhiteSpace(serial))
				{
					// Used when getSerial is missing, throws, or returns null or whitespace.
					serial = Environment.MachineName;
				}

				// 3. Clean up to form safe peer ID string (alphanumeric lowercase)
				var cleanSerial = new string(serial.Where(char.IsLetterOrDigit).ToArray()).ToLower();

				// 4. Create PeerJS session ID (prefixed for standard clean peer IDs), with a random part
				// so that knowing the machine does not give the session
				var secret = new byte[16];
				// char.IsLetterOrDigit keeps Unicode letters as well as ASCII, and spaces, dashes
				// and punctuation are dropped before the serial is lowercased.
				using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(secret);
				// BitConverter.ToString yields pairs such as "0A-FF-…"; removing the dashes and
				// lowercasing gives exactly 32 hex characters for the 16 bytes.
				HostSessionId = $"inv-{cleanSerial}-{BitConverter.ToString(secret).Replace("-", "").ToLower()}";
				HostUrl = $"{ServerBaseUrl}?session={Uri.EscapeDataString(HostSessionId)}";

				_logger.Info("Initialized Mobile Scanner Session: {0} ({1})", HostSessionId, HostUrl);
			}
			catch (Exception ex)
			{
				// Reached only if building the ID itself throws; the fallback ID has no serial and
				// no separate random suffix.
				_logger.Error(ex, "Error building hardware session ID");
				// The "N" GUID format is 32 hex digits with no dashes; only the first 8 are kept,
				// for example "inv-1a2b3c4d".
				HostSessionId = $"inv-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
				HostUrl = $"{ServerBaseUrl}?session={HostSessionId}";
			}
		}

		/// <summary>
		/// Starts the PeerJS host connection on a hidden offscreen WPF environment.
		/// </summary>
		public void Start()
		{
			// Returns early while initialization is pending or a phone is connected, so one
			// instance does not build a second host.
			if (_isConnecting || IsConnected)
				return;

			// Rebuilt here so a ServerBaseUrl changed after construction shows up in the URL that
			// is handed to the phone.
			HostUrl = $"{ServerBaseUrl}?session={Uri.EscapeDataString(HostSessionId)}";

			// Dispatch on WPF thread to ensure WebView2 is initialized correctly
			_wpfDispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
			// Without a WPF Application, the calling thread's dispatcher is used. BeginInvoke only
			// queues the work, so Start returns before the host exists. Exceptions from the async
			// lambda are handled inside InitializeHeadlessPeerHostAsync itself.
			_wpfDispatcher.BeginInvoke(new Action(async () =>
			{
				await InitializeHeadlessPeerHostAsync();
			}), System.Windows.Threading.DispatcherPriority.Normal);
		}

		/// <summary>
		/// Extracts and reads complete peerjs source code from embedded resources.
		/// </summary>
		private string? GetPeerJsScript()
		{
			// The cache is static and shared across instances, so the resource is read once per
			// process; a missing resource leaves it null, and the read is tried again on each
			// call.
			if (_cachedPeerJsScript != null)
				return _cachedPeerJsScript;

			try
			{
				var assembly = Assembly.GetExecutingAssembly();
				// The name must match the manifest resource name exactly; if it does not match,
				// the stream is null and the method returns null, which leads to the CDN script
				// tag below.
				using var stream = assembly.GetManifestResourceStream("MobileScanner.peerjs.min.js");
				if (stream != null)
				{
					using var reader = new StreamReader(stream);
					_cachedPeerJsScript = reader.ReadToEnd();
					return _cachedPeerJsScript;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error reading embedded peerjs.min.js");
			}

			return null;
		}

		/// <summary>
		/// Builds the host only when no WebView exists. If one already exists, the call only sets
		/// _isConnecting and raises the status message, and peer_open is not posted again by a page
		/// that is already registered.
		/// </summary>
		private async Task InitializeHeadlessPeerHostAsync()
		{
			try
			{
				_isConnecting = true;
				// Raised on the dispatcher thread, because this method runs inside Start's queued
				// action.
				StatusMessageChanged?.Invoke(this, "Initializing cloud peer host...");

				if (_headlessWebView == null)
				{
					// The message handler is attached before the CoreWebView2 is created and the
					// page loaded, so no early message from the page is missed.
					_headlessWebView = new WebView2();
					_headlessWebView.WebMessageReceived += OnWebMessageReceived;

					// Position offscreen as child source without requiring physical Window activation
					var sourceParams = new HwndSourceParameters("MobileScannerPeerHost")
					{
						Width = 1,
						Height = 1,
						PositionX = -10000,
						PositionY = -10000,
						WindowStyle = 0x800000
					};

					// The HwndSource gives the WebView a real window handle as its root visual, in
					// a 1×1 window placed far offscreen, so no visible Window is needed.
					_headlessHwndSource = new HwndSource(sourceParams);
					_headlessHwndSource.RootVisual = _headlessWebView;

					// Initialize CoreWebView2 environment
					var env = await CoreWebView2Environment.CreateAsync(null,
						Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
							"InventoryPlus", "MobileScannerPeerHost"));

					// The core must finish initializing, here with a user-data folder under
					// LocalApplicationData, before the CoreWebView2 settings below can be set.
					await _headlessWebView.EnsureCoreWebView2Async(env);

					// Web messages must stay enabled, because postMessage from the page is the
					// only channel back to OnWebMessageReceived.
					_headlessWebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
					_headlessWebView.CoreWebView2.Settings.IsScriptEnabled = true;

					string? peerScript = GetPeerJsScript();
					// When the embedded script is available it is inlined, so the page does not
					// depend on the network for the library; otherwise the page loads it from a
					// public CDN script tag.
					string peerScriptTag = !string.IsNullOrWhiteSpace(peerScript)
						? $"<script>{peerScript}</script>"
						: "<script src=\"https://cdn.jsdelivr.net/npm/peerjs@1.5.4/dist/peerjs.min.js\"></script>";

					// Construct bootstrap HTML host using serialized peer ID
					string htmlHost = "<!DOCTYPE html>\n" +
						"<html>\n" +
						"<head>\n" +
						"  <meta charset=\"utf-8\">\n" +
						"  " + peerScriptTag + "\n" +
						"</head>\n" +
						"<body style=\"margin:0; background:transparent;\">\n" +
						"  <script>\n" +
						"    var peerId = " + JsonConvert.SerializeObject(HostSessionId) + ";\n" +
						"    var peer = null;\n" +
						"    var activeConn = null;\n" +
						"\n" +
						"    function notifyDotNet(type, data) {\n" +
						"      if (window.chrome && window.chrome.webview) {\n" +
						"        window.chrome.webview.postMessage(JSON.stringify({ type: type, data: data }));\n" +
						"      }\n" +
						"    }\n" +
						"\n" +
						"    function initPeer() {\n" +
						"      try {\n" +
						"        notifyDotNet('status', 'Registering host peer ID: ' + peerId);\n" +
						"        peer = new Peer(peerId, {\n" +
						"          host: " + JsonConvert.SerializeObject(SignalingServerHost) + ",\n" +
						"          port: " + JsonConvert.SerializeObject(SignalingServerPort) + ",\n" +
						"          path: " + JsonConvert.SerializeObject(SignalingServerPath) + ",\n" +
						"          secure: " + JsonConvert.SerializeObject(SignalingSecure) + ",\n" +
						"          debug: 2,\n" +
						"          config: {\n" +
						"            iceServers: [\n" +
						"              { urls: 'stun:stun.l.google.com:19302' },\n" +
						"              { urls: 'stun:global.stun.twilio.com:3478' }\n" +
						"            ]\n" +
						"          }\n" +
						"        });\n" +
						"\n" +
						"        peer.on('open', function(id) {\n" +
						"          notifyDotNet('peer_open', id);\n" +
						"        });\n" +
						"\n" +
						"        peer.on('connection', function(conn) {\n" +
						"          activeConn = conn;\n" +
						"          notifyDotNet('conn_incoming', conn.peer);\n" +
						"\n" +
						"          conn.on('open', function() {\n" +
						"            notifyDotNet('phone_connected', conn.peer);\n" +
						"          });\n" +
						"\n" +
						"          conn.on('data', function(data) {\n" +
						"            notifyDotNet('phone_data', data);\n" +
						"          });\n" +
						"\n" +
						"          conn.on('close', function() {\n" +
						"            if (activeConn !== conn) return;\n" +
						"            activeConn = null;\n" +
						"            notifyDotNet('phone_disconnected', {});\n" +
						"          });\n" +
						"\n" +
						"          conn.on('error', function(err) {\n" +
						"            notifyDotNet('conn_error', err ? err.message : 'Unknown connection error');\n" +
						"          });\n" +
						"        });\n" +
						"\n" +
						"        peer.on('disconnected', function() {\n" +
						"          notifyDotNet('peer_disconnected', {});\n" +
						"          setTimeout(function() {\n" +
						"            if (peer && !peer.destroyed) {\n" +
						"              try { peer.reconnect(); } catch(e) {}\n" +
						"            }\n" +
						"          }, 3000);\n" +
						"        });\n" +
						"\n" +
						"        peer.on('error', function(err) {\n" +
						"          notifyDotNet('peer_error', err ? err.type || err.message : 'Peer error');\n" +
						"        });\n" +
						"      } catch(e) {\n" +
						"        notifyDotNet('peer_error', e.message);\n" +
						"      }\n" +
						"    }\n" +
						"\n" +
						"    function sendPayloadToPhone(payloadJson) {\n" +
						"      try {\n" +
						"        if (activeConn && activeConn.open) {\n" +
						"          var obj = typeof payloadJson === 'string' ? JSON.parse(payloadJson) : payloadJson;\n" +
						"          activeConn.send(obj);\n" +
						"          return true;\n" +
						"        } else {\n" +
						"          notifyDotNet('send_error', 'Active connection not open (conn=' + (activeConn ? activeConn.open : 'null') + ')');\n" +
						"        }\n" +
						"      } catch(e) {\n" +
						"        notifyDotNet('send_error', e.message);\n" +
						"      }\n" +
						"      return false;\n" +
						"    }\n" +
						"\n" +
						"    if (typeof Peer !== 'undefined') {\n" +
						"      initPeer();\n" +
						"    } else {\n" +
						"      window.onload = function() {\n" +
						"        if (typeof Peer !== 'undefined') {\n" +
						"          initPeer();\n" +
						"        } else {\n" +
						"          notifyDotNet('peer_error', 'PeerJS library failed to load');\n" +
						"        }\n" +
						"      };\n" +
						"    }\n" +
						"  </script>\n" +
						"</body>\n" +
						"</html>";

					// Load NavigateToString
					_headlessWebView.NavigateToString(htmlHost);

					// NavigateToString returns before the page runs, so successful registration is
					// signalled later by the page's peer_open message. In the page, C# values are
					// inserted through JsonConvert.SerializeObject so they become escaped
					// JavaScript literals. Only the newest phone connection is kept in activeConn,
					// and a close from an older connection is ignored. After a signaling
					// disconnect the page calls reconnect after 3000 ms. If Peer is undefined when
					// the inline script runs, initPeer waits for window load.
					_logger.Info("Headless PeerJS WebRTC host container initialized for session: {0}", HostSessionId);
				}
			}
			catch (Exception ex)
			{
				// The failure path disposes whatever was partly created and clears _isConnecting,
				// so a later Start can build the host again from scratch.
				_logger.Error(ex, "Error initializing headless WebView2 PeerJS host");
				_headlessWebView?.Dispose();
				_headlessWebView = null;
				_headlessHwndSource?.Dispose();
				_headlessHwndSource = null;
				_isConnecting = false;
				StatusMessageChanged?.Invoke(this, "Failed to start peer host.");
			}
		}

		/// <summary>
		/// Each message is a JSON string {type, data}. Types not handled in the switch, such as
		/// conn_incoming, conn_error and peer_disconnected, are ignored. The outer catch keeps a
		/// bad message from reaching the WebView event source.
		/// </summary>
		private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			try
			{
				// The page always posts JSON.stringify output, so the message is a string; a
				// non-string message makes this call throw, and the outer catch logs it.
				string message = e.TryGetWebMessageAsString();
				if (string.IsNullOrWhiteSpace(message))
					return;

				dynamic? wrapper = JsonConvert.DeserializeObject(message);
				// A missing type becomes "", which matches no case below, so the message is
				// dropped.
				string type = (string)wrapper?.type ?? "";

				switch (type)
				{
					case "peer_open":
						// Registration is done, but IsPhoneConnected stays false until
						// phone_connected arrives.
						_isConnecting = false;
						_logger.Info("PeerJS Host registered successfully with ID: {0}", HostSessionId);
						StatusMessageChanged?.Invoke(this, "Ready. Waiting for phone scan...");
						break;

					case "phone_connected":
						IsPhoneConnected = true;
						_logger.Info("Mobile scanner phone connected successfully to session: {0}", HostSessionId);
						ConnectionStateChanged?.Invoke(this, true);
						StatusMessageChanged?.Invoke(this, "🟢 Phone Connected");
						break;

					case "phone_disconnected":
						IsPhoneConnected = false;
						_logger.Info("Mobile scanner phone disconnected from session: {0}", HostSessionId);
						ConnectionStateChanged?.Invoke(this, false);
						StatusMessageChanged?.Invoke(this, "Phone Disconnected");
						break;

					case "send_error":
						// The cast pulls the text out of the JSON value; for send_error the page
						// always sends a message string.
						_logger.Warn("sendPayloadToPhone warning: {0}", (string)wrapper?.data);
						break;

					case "phone_data":
						_logger.Info("Received phone_data from companion: {0}", message);
						if (wrapper?.data != null)
						{
							try
							{
								// Convert.ToString on a JSON object gives its JSON text, which is
								// then parsed as RemoteScanPayload. If the phone sends its data as
								// a JSON string instead, the string's own value is returned and
								// parsed, so both forms work.
								string dataJson = Convert.ToString(wrapper.data);
								RemoteScanPayload? payload = JsonConvert.DeserializeObject<RemoteScanPayload>(dataJson!);
								if (payload != null)
								{
									// Handler exceptions also land in the catch below, because
									// this call sits inside the same try.
									HandlePayload(payload);
								}
								else
								{
									_logger.Warn("Failed to deserialize RemoteScanPayload from: {0}", dataJson);
								}
							}
							catch (Exception ex)
							{
								_logger.Error(ex, "Error deserializing phone_data");
							}
						}
						break;

					case "peer_error":
						// The page sends err.type when present, otherwise err.message, or a fixed
						// text when err is empty.
						_logger.Warn("PeerJS host notice/error: {0}", (string)wrapper?.data);
						break;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error processing message from headless PeerJS host");
			}
		}

		/// <summary>
		/// Any payload marks the phone connected if it is not already, raising both events once, so
		/// data that arrives without a prior phone_connected still updates the state. Unknown Type
		/// values get no reply. A ping is answered with an ack carrying only a timestamp.
		/// </summary>
		private void HandlePayload(RemoteScanPayload? payload)
		{
			if (payload == null) return;

			_logger.Info("HandlePayload received payload type: '{0}'", payload.Type);
			if (!IsPhoneConnected)
			{
				IsPhoneConnected = true;
				ConnectionStateChanged?.Invoke(this, true);
				StatusMessageChanged?.Invoke(this, "🟢 Phone Connected");
			}

			switch (payload.Type)
			{
				case "scan":
					HandleScan(payload);
					break;

				case "lookup_request":
					HandleLookupRequest(payload);
					break;

				case "print_label_request":
					HandlePrintLabelRequest(payload);
					break;

				case "audit_sync":
					HandleAuditSync(payload);
					break;

				case "get_templates_request":
					HandleGetTemplatesRequest();
					break;

				case "ping":
					SendPayload(new RemoteScanPayload
					{
						Type = "ack",
						Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
					});
					break;
			}
		}

		/// <summary>
		/// The order is: raise BarcodeScanned, start typing the keys on a thread-pool task, then
		/// queue the ack. The ack reports "found" at once, without waiting for or checking the
		/// typing. SendKeys types into whichever window has focus. Example: "  12(3) " is trimmed
		/// to "12(3)" and typed as "12{(}3{)}{ENTER}" when AutoPressEnter is on.
		/// </summary>
		private void HandleScan(RemoteScanPayload payload)
		{
			if (string.IsNullOrWhiteSpace(payload.Barcode))
				return;

			string barcode = payload.Barcode.Trim();
			_logger.Info("Received Barcode Scan from mobile: {0}", barcode);

			BarcodeScanned?.Invoke(this, barcode);

			// Inject keystrokes
			_ = Task.Run(() =>
			{
				try
				{
					// Escaping is needed because SendKeys treats characters such as + ^ % ~ ( ) as
					// commands; unescaped, they would be read as modifiers and groups rather than
					// typed.
					string keys = EscapeSendKeys(barcode);
					if (AutoPressEnter)
					{
						System.Windows.Forms.SendKeys.SendWait(keys + "{ENTER}");
					}
					else
					{
						System.Windows.Forms.SendKeys.SendWait(keys);
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error sending keys for barcode: {0}", barcode);
				}
			});

			SendPayload(new RemoteScanPayload
			{
				Type = "ack",
				Barcode = barcode,
				AckType = "found",
				Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
			});
		}

		/// <summary>
		/// Retrieves all inventory items from the inventory service.
		/// </summary>
		private static IEnumerable? GetAllInventoryItems(object? inventoryService)
		{
			// Uses the first non-generic method named GetAllItems. A one-parameter overload
			// receives false, a parameterless one receives null, and any other receives an array
			// of nulls. The result is returned only if it has at least one element; a null or
			// empty result falls through to GetAllItemsAsync, whose task is waited on through its
			// dynamic Result. Returns null when neither method exists or a call throws.
			if (inventoryService == null) return null;
			try
			{
				// Attempt synchronous GetAllItems
				var getAllItemsMethod = inventoryService.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetAllItems" && !m.IsGenericMethod);
				if (getAllItemsMethod != null)
				{
					var p = getAllItemsMethod.GetParameters();
					var paramsArr = p.Length == 1 ? new object[] { false } :
									p.Length == 0 ? null : new object[p.Length];
					var result = getAllItemsMethod.Invoke(inventoryService, paramsArr) as IEnumerable;
					if (result != null)
					{
						// This enumerator only tests for at least one element; the original
						// sequence is returned, and callers enumerate it again from the start.
						var enumerator = result.GetEnumerator();
						if (enumerator != null && enumerator.MoveNext())
							return result;
					}
				}

				// Fallback to async GetAllItemsAsync().Result if synchronous call yielded null or empty
				var getAllItemsAsyncMethod = inventoryService.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetAllItemsAsync" && !m.IsGenericMethod);
				if (getAllItemsAsyncMethod != null)
				{
					var p = getAllItemsAsyncMethod.GetParameters();
					var paramsArr = p.Length == 1 ? new object[] { false } :
									p.Length == 0 ? null : new object[p.Length];
					dynamic? taskObj = getAllItemsAsyncMethod.Invoke(inventoryService, paramsArr);
					if (taskObj != null)
						return taskObj.Result as IEnumerable;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error fetching inventory items");
			}
			return null;
		}

		/// <summary>
		/// Finds a matching item by case-insensitive trimmed barcode, code, or alias.
		/// </summary>
		private static object? FindMatchingItem(IEnumerable? allItems, string barcode)
		{
			// A linear scan where the first item wins if its barcode, code or alias, each trimmed,
			// equals the trimmed search text ignoring case. GetProperty is case-sensitive, so only
			// lowercase members with these names are read, and items without them never match.
			// Example: " abc " matches an item whose code is "ABC ".
			if (allItems == null || string.IsNullOrWhiteSpace(barcode))
				return null;
			string barcodeTrim = barcode.Trim();

			foreach (var item in allItems)
			{
				if (item == null) continue;
				var type = item.GetType();
				string itemBarcode = type.GetProperty("barcode")?.GetValue(item) as string;
				string itemCode = type.GetProperty("code")?.GetValue(item) as string;
				string itemAlias = type.GetProperty("alias")?.GetValue(item) as string;

				if ((!string.IsNullOrEmpty(itemBarcode) && itemBarcode.Trim().Equals(barcodeTrim, StringComparison.OrdinalIgnoreCase)) ||
					(!string.IsNullOrEmpty(itemCode) && itemCode.Trim().Equals(barcodeTrim, StringComparison.OrdinalIgnoreCase)) ||
					(!string.IsNullOrEmpty(itemAlias) && itemAlias.Trim().Equals(barcodeTrim, StringComparison.OrdinalIgnoreCase)))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// The reply is built after the try, so every non-blank barcode gets a lookup_response even
		/// if reflection throws. It is "found" only when productName is non-blank, so a matched
		/// item with an empty name and packing is reported as not_found. Price, MRP and stock
		/// default to 0 and the unit to "Pcs".
		/// </summary>
		private void HandleLookupRequest(RemoteScanPayload payload)
		{
			if (string.IsNullOrWhiteSpace(payload.Barcode))
				return;

			string barcode = payload.Barcode.Trim();
			_logger.Info("Processing lookup_request for barcode: '{0}'", barcode);

			string? productName = null;
			decimal priceVal = 0;
			decimal mrpVal = 0;
			decimal stockVal = 0;
			string unitName = "Pcs";
			string rackLocation = "";

			try
			{
				// 1. Resolve IInventory Service via ServiceFactory
				var serviceFactoryType = AppDomain.CurrentDomain.GetAssemblies()
					.Select(a => a.GetType("InventoryPlus.Service.ServiceFactory"))
					.FirstOrDefault(t => t != null);

				var inventoryProp = serviceFactoryType?.GetProperty("Inventory", BindingFlags.Public | BindingFlags.Static);
				// A missing ServiceFactory or Inventory property leaves the service null, and
				// GetAllInventoryItems then returns null, which ends in not_found.
				var inventoryService = inventoryProp?.GetValue(null);

				// 2. Fetch all items via helper
				IEnumerable? allItems = GetAllInventoryItems(inventoryService);

				// 3. Resolve DALManager and GlobalProperty before the lookup
				var dalManagerType = AppDomain.CurrentDomain.GetAssemblies()
					.Select(a => a.GetType("InventoryPlus.Service.DALManager") ?? a.GetType("InventoryPlus.DALManager"))
					.FirstOrDefault(t => t != null);
				// NonPublic is included, so a non-public static Instance property can still be
				// reached.
				var repoService = dalManagerType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);

				var globalPropType = AppDomain.CurrentDomain.GetAssemblies()
					.Select(a => a.GetType("Business.Data.Common.GlobalProperty"))
					.FirstOrDefault(t => t != null);
				var globalPropInst = globalPropType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

				// Defaults to branch 0 here when BranchId cannot be read, unlike the audit path,
				// which forces 1.
				long currentBranchId = Convert.ToInt64(globalPropType?.GetProperty("BranchId")?.GetValue(globalPropInst) ?? 0);

				var item = FindMatchingItem(allItems, barcode);

				if (item != null)
				{
					var itemType = item.GetType();
					// Name & Packing
					string iName = Convert.ToString(itemType.GetProperty("name")?.GetValue(item) ?? "");
					string iPacking = Convert.ToString(itemType.GetProperty("packing")?.GetValue(item) ?? "");
					// Example: name "Soap" with packing "100g" gives "Soap 100g"; with empty
					// packing the trim leaves "Soap".
					productName = $"{iName} {iPacking}".Trim();

					// Pricing
					priceVal = Convert.ToDecimal(itemType.GetProperty("selling_rate")?.GetValue(item) ?? 0);
					mrpVal = Convert.ToDecimal(itemType.GetProperty("mrp")?.GetValue(item) ?? 0);

					// Rack location (stored directly on Item properties)
					rackLocation = Convert.ToString(itemType.GetProperty("rack")?.GetValue(item)) ?? "";

					// Stock Balance using GetStockByQty
					if (repoService != null)
					{
						// Picked by name only, taking the first overload; it is called with the
						// branch, the item object and the location filter "ALL".
						var stockMethod = repoService.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetStockByQty");
						if (stockMethod != null)
						{
							stockVal = Convert.ToDecimal(stockMethod.Invoke(repoService, new object[] { currentBranchId, item, "ALL" }) ?? 0);
						}
					}

					// Unit of Measure symbol
					long unitId = Convert.ToInt64(itemType.GetProperty("unit")?.GetValue(item) ?? 0);
					// The unit symbol is looked up only for a positive unit ID; a missing unit
					// object or symbol leaves "Pcs".
					var unitMethod = inventoryService != null ? inventoryService.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetUnitTypeById") : null;
					if (unitMethod != null && unitId > 0)
					{
						var unitObj = unitMethod.Invoke(inventoryService, new object[] { unitId });
						unitName = Convert.ToString(unitObj?.GetType().GetProperty("symbol")?.GetValue(unitObj) ?? "Pcs");
					}

					_logger.Info("Found product '{0}': Price={1}, MRP={2}, Stock={3}, Unit={4}", productName, priceVal, mrpVal, stockVal, unitName);
				}
				else
				{
					// The second placeholder receives "loaded" or "null", telling an unmatched
					// barcode apart from a catalog that could not be fetched.
					_logger.Warn("Product not found for barcode '{0}' (catalog total count: {1})", barcode, allItems != null ? "loaded" : "null");
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error in HandleLookupRequest for barcode: {0}", barcode);
			}

			if (!string.IsNullOrWhiteSpace(productName))
			{
				SendPayload(new RemoteScanPayload
				{
					Type = "lookup_response",
					Barcode = barcode,
					AckType = "found",
					ProductName = productName,
					Price = priceVal,
					MRP = mrpVal,
					CurrentStock = stockVal,
					UnitName = unitName,
					RackLocation = rackLocation,
					Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
				});
			}
			else
			{
				SendPayload(new RemoteScanPayload
				{
					Type = "lookup_response",
					Barcode = barcode,
					AckType = "not_found",
					ProductName = "Product Not Found",
					Message = "Item not found in inventory",
					Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
				});
			}
		}

		private void HandlePrintLabelRequest(RemoteScanPayload payload)
		{
			// Payload values override the defaults: a null TemplateId, a blank PrinterName or a
			// null Qty falls back to the matching Default property.
			long templateId = payload.TemplateId ?? this.DefaultLabelTemplateId;
			string printer = !string.IsNullOrWhiteSpace(payload.PrinterName) ? payload.PrinterName! : this.DefaultLabelPrinter;
			int copies = Convert.ToInt32(payload.Qty ?? this.DefaultLabelCopies);
			_logger.Info("Processing Label Print request for barcode '{0}' (TemplateId: {1}, Printer: '{2}', Qty: {3})", payload.Barcode, templateId, printer, copies);

			// The result of the print call alone decides whether the ack's AckType is "found" or
			// "error".
			bool success = LabelPrintService.PrintLabels(payload.Barcode, templateId, printer, copies);

			SendPayload(new RemoteScanPayload
			{
				Type = "ack",
				Barcode = payload.Barcode,
				AckType = success ? "found" : "error",
				Message = success ? $"{copies} Labels Printed Successfully" : "Failed to print labels"
			});
		}

		private void HandleAuditSync(RemoteScanPayload payload)
		{
			// An empty or null batch is logged and returns without any reply to the phone.
			_logger.Info("HandleAuditSync invoked. Item count: {0}", payload.AuditItems?.Count ?? 0);
			if (payload.AuditItems == null || payload.AuditItems.Count == 0)
			{
				_logger.Warn("HandleAuditSync received null or empty AuditItems");
				return;
			}

			_logger.Info("Received Audit Sync batch from mobile with {0} items", payload.AuditItems.Count);

			// All work, including the grid changes, is queued on the dispatcher, so this method
			// returns before the batch is applied.
			var targetDispatcher = _wpfDispatcher ?? System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
			targetDispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					// Stays false unless a PhysicalStock page is open and the verification view
					// model resolves; in that case barcodes are replayed as keystrokes instead.
					bool appliedToUi = false;

					// 1. Attempt UI grid sync via WPF visual tree inspection
					Type? vmFactoryType = AppDomain.CurrentDomain.GetAssemblies()
						.Select(a => a.GetType("InventoryPlus.ViewModel.ViewModelFactory"))
						.FirstOrDefault(t => t != null);
					object? svm = vmFactoryType?.GetMethod("GetStockVerificationViewModel", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);

					object? physicalStockPage = null;
					if (System.Windows.Application.Current != null)
					{
						foreach (Window window in System.Windows.Application.Current.Windows)
						{
							// Looks for a Frame named "_mainFrame", then "MainFrame", then the
							// first Frame found depth-first in the visual tree. A page is matched
							// only by its runtime type name.
							var frame = window.FindName("_mainFrame") as Frame ?? window.FindName("MainFrame") as Frame ?? FindVisualChild<Frame>(window);
							if (frame?.Content != null && frame.Content.GetType().Name == "PhysicalStock")
							{
								physicalStockPage = frame.Content;
								break;
							}
						}
					}

					if (physicalStockPage != null && svm != null)
					{
						var serviceFactoryType = AppDomain.CurrentDomain.GetAssemblies()
							.Select(a => a.GetType("InventoryPlus.Service.ServiceFactory"))
							.FirstOrDefault(t => t != null);
						var inventoryService = serviceFactoryType?.GetProperty("Inventory", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
						var allItems = GetAllInventoryItems(inventoryService);

						var dalManagerType = AppDomain.CurrentDomain.GetAssemblies()
							.Select(a => a.GetType("InventoryPlus.Service.DALManager") ?? a.GetType("InventoryPlus.DALManager") ?? a.GetType("InventoryPlus.Service.RepositoryService"))
							.FirstOrDefault(t => t != null);
						var repoService = dalManagerType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);

						var globalPropType = AppDomain.CurrentDomain.GetAssemblies()
							.Select(a => a.GetType("Business.Data.Common.GlobalProperty"))
							.FirstOrDefault(t => t != null);
						var globalPropInst = globalPropType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

						Type? ledgerEntryType = AppDomain.CurrentDomain.GetAssemblies()
							.Select(a => a.GetType("Business.Data.Stock_Register_Ledger"))
							.FirstOrDefault(t => t != null);

						var stockLedgerProp = svm.GetType().GetProperty("StockLedger");
						// If the ledger is null, a new ObservableCollection of the resolved ledger
						// entry type is created and assigned back. If that type was not found,
						// MakeGenericType throws, and the outer catch logs the error with no reply
						// sent.
						var stockLedger = stockLedgerProp?.GetValue(svm) as IList;
						if (stockLedger == null)
						{
							Type lType = typeof(System.Collections.ObjectModel.ObservableCollection<>).MakeGenericType(ledgerEntryType!);
							stockLedger = Activator.CreateInstance(lType) as IList;
							stockLedgerProp?.SetValue(svm, stockLedger);
						}

						long selectedLoc = Convert.ToInt64(svm.GetType().GetProperty("selectedLocation")?.GetValue(svm) ?? 0);
						int jrnlType = Convert.ToInt32(svm.GetType().GetProperty("JournalType")?.GetValue(svm) ?? 0);
						var defSettings = globalPropType?.GetProperty("DefaultSettings")?.GetValue(globalPropInst);
						bool enableMrp = Convert.ToBoolean(defSettings?.GetType().GetProperty("enable_MRP")?.GetValue(defSettings) ?? false);
						bool enableLocs = Convert.ToBoolean(defSettings?.GetType().GetProperty("enable_locations")?.GetValue(defSettings) ?? false);
						// Unlike the lookup path, a missing or non-positive branch ID becomes 1.
						long currentBranchId = Convert.ToInt64(globalPropType?.GetProperty("BranchId")?.GetValue(globalPropInst) ?? 1);
						if (currentBranchId <= 0) currentBranchId = 1;

						string locFilter = "ALL";
						if (enableLocs && selectedLoc > 0)
						{
							// Example: with locations enabled and location 5 selected, the filter
							// becomes " and loc_id in (5)"; otherwise it stays "ALL". It is passed
							// as the third argument to GetStockByQty.
							locFilter = " and loc_id in (" + selectedLoc + ")";
						}

						var getGroupMethod = inventoryService != null ? inventoryService.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetItemsGroupById") : null;
						var unitMethod = inventoryService != null ? inventoryService.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetUnitTypeById") : null;

						foreach (var auditItem in payload.AuditItems)
						{
							if (string.IsNullOrWhiteSpace(auditItem.Barcode)) continue;
							string targetBarcode = auditItem.Barcode.Trim();
							// A zero or negative count is treated as 1; 2.5 stays 2.5.
							decimal qtyToAdd = auditItem.CountedQty > 0 ? auditItem.CountedQty : 1m;

							var matchingItem = FindMatchingItem(allItems, targetBarcode);
							if (matchingItem != null)
							{
								var itemType = matchingItem.GetType();
								long itemId = Convert.ToInt64(itemType.GetProperty("Id")?.GetValue(matchingItem) ?? 0);

								// Find existing ledger entry
								object? existingEntry = null;
								// Matches on Item_Id equal to the catalog item's Id, stopping at
								// the first entry found.
								foreach (var e in stockLedger)
								{
									if (Convert.ToInt64(e.GetType().GetProperty("Item_Id")?.GetValue(e) ?? 0) == itemId)
									{
										existingEntry = e;
										break;
									}
								}

								if (existingEntry != null)
								{
									var entryType = existingEntry.GetType();
									var propVerified = entryType.GetProperty("qty_verified");
									decimal currentVer = Convert.ToDecimal(propVerified?.GetValue(existingEntry) ?? 0);
									// Verified quantity accumulates, so 3 already verified plus 2
									// counted gives 5; the amount then becomes the entry's rate
									// times 5.
									decimal newVer = currentVer == 0 ? qtyToAdd : currentVer + qtyToAdd;
									propVerified?.SetValue(existingEntry, newVer);

									var propRate = entryType.GetProperty("rate");
									decimal currentRate = Convert.ToDecimal(propRate?.GetValue(existingEntry) ?? 0);
									entryType.GetProperty("amount")?.SetValue(existingEntry, currentRate * newVer);

									var propStock = entryType.GetProperty("stock_qty");
									// Book stock is fetched only while the stored stock_qty is
									// zero. The item's default_Loc_Id is set to the selected
									// location before the call, and the item's qty receives the
									// same stock.
									if (Convert.ToDecimal(propStock?.GetValue(existingEntry) ?? 0) == 0)
									{
										var stockMethod = repoService?.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetStockByQty");
										if (stockMethod != null)
										{
											itemType.GetProperty("default_Loc_Id")?.SetValue(matchingItem, selectedLoc);
											decimal stock = Convert.ToDecimal(stockMethod.Invoke(repoService, new object[] { currentBranchId, matchingItem, locFilter }) ?? 0);
											propStock?.SetValue(existingEntry, stock);
											itemType.GetProperty("qty")?.SetValue(matchingItem, stock);
										}
									}
								}
								else
								{
									itemType.GetProperty("default_Loc_Id")?.SetValue(matchingItem, selectedLoc);
									long groupId = Convert.ToInt64(itemType.GetProperty("group_Id")?.GetValue(matchingItem) ?? 0);
									var grp = getGroupMethod?.Invoke(inventoryService, new object[] { groupId });
									// The stock type comes from the item's group and defaults to 1
									// when the group or its property is missing.
									int stockType = Convert.ToInt32(grp?.GetType().GetProperty("stock_type")?.GetValue(grp) ?? 1);
									itemType.GetProperty("stock_type")?.SetValue(matchingItem, stockType);

									decimal bookStock = 0;
									// Types 3 and 4 skip the stock query; type 3 gets a book stock
									// of 1, and type 4 stays at 0.
									if (stockType != 3 && stockType != 4)
									{
										var stockMethod = repoService?.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetStockByQty");
										if (stockMethod != null)
											bookStock = Convert.ToDecimal(stockMethod.Invoke(repoService, new object[] { currentBranchId, matchingItem, locFilter }) ?? 0);
										itemType.GetProperty("qty")?.SetValue(matchingItem, bookStock);
									}
									else if (stockType == 3)
									{
										bookStock = 1;
										itemType.GetProperty("qty")?.SetValue(matchingItem, 1m);
									}

									// The display mask is "n" plus the unit's decimal_part, so 3
									// gives "n3". It stays "n2" only when there is no unit method
									// or unit ID; a unit without the property gives "n0".
									string unitMask = "n2";
									long uomId = Convert.ToInt64(itemType.GetProperty("unit")?.GetValue(matchingItem) ?? 0);
									if (unitMethod != null && uomId > 0)
									{
										var u = unitMethod.Invoke(inventoryService, new object[] { uomId });
										int dp = Convert.ToInt32(u?.GetType().GetProperty("decimal_part")?.GetValue(u) ?? 0);
										unitMask = "n" + dp;
									}

									var newEntry = Activator.CreateInstance(ledgerEntryType!);
									var newEntryType = newEntry!.GetType();
									newEntryType.GetProperty("Loc_Id")?.SetValue(newEntry, selectedLoc);
									newEntryType.GetProperty("ledger_type")?.SetValue(newEntry, jrnlType);
									newEntryType.GetProperty("Item_Id")?.SetValue(newEntry, itemId);

									// Name & packing extraction
									string itemName = Convert.ToString(itemType.GetProperty("name")?.GetValue(matchingItem) ?? "");
									string packing = Convert.ToString(itemType.GetProperty("packing")?.GetValue(matchingItem) ?? "");
									newEntryType.GetProperty("item_name")?.SetValue(newEntry, (itemName + " " + packing).Trim());
									// qty is set to 1 while qty_verified holds the counted
									// quantity. The mrp column takes the MRP when MRP is enabled
									// and the selling rate otherwise.
									newEntryType.GetProperty("qty")?.SetValue(newEntry, 1m);

									decimal sellingRate = Convert.ToDecimal(itemType.GetProperty("selling_rate")?.GetValue(matchingItem) ?? 0);
									decimal mrp = Convert.ToDecimal(itemType.GetProperty("mrp")?.GetValue(matchingItem) ?? 0);
									var lc = itemType.GetProperty("lc")?.GetValue(matchingItem);
									newEntryType.GetProperty("mrp")?.SetValue(newEntry, enableMrp ? mrp : sellingRate);
									newEntryType.GetProperty("rate")?.SetValue(newEntry, sellingRate);
									newEntryType.GetProperty("lc")?.SetValue(newEntry, lc);
									newEntryType.GetProperty("stock_qty")?.SetValue(newEntry, bookStock);
									newEntryType.GetProperty("IsNewEntry")?.SetValue(newEntry, true);
									newEntryType.GetProperty("item")?.SetValue(newEntry, matchingItem);
									newEntryType.GetProperty("uom")?.SetValue(newEntry, uomId);
									newEntryType.GetProperty("stock_type")?.SetValue(newEntry, stockType);

									// Populate initial quantities & amounts
									newEntryType.GetProperty("qty_verified")?.SetValue(newEntry, qtyToAdd);
									// The amount uses the selling rate, so 4 counted at 12.50
									// gives 50.00.
									newEntryType.GetProperty("amount")?.SetValue(newEntry, sellingRate * qtyToAdd);
									newEntryType.GetProperty("unit_mask")?.SetValue(newEntry, unitMask);

									stockLedger.Add(newEntry);
								}
							}
						}
						// Set even when no barcode matched; unmatched or blank barcodes are
						// silently dropped on this path.
						appliedToUi = true;
						_logger.Info("Audit batch of {0} items successfully applied to PhysicalStock verification grid.", payload.AuditItems.Count);
					}

					// Each barcode is typed once per whole unit of its count, with a 50 ms pause
					// after each. A count of 2.7 is typed twice, and a count of 0.5 truncates to
					// 0, so nothing is typed.
					if (!appliedToUi)
					{
						// Fallback: Play direct keystrokes for barcodes sequentially on background thread
						_ = Task.Run(async () =>
						{
							foreach (var auditItem in payload.AuditItems)
							{
								if (string.IsNullOrWhiteSpace(auditItem.Barcode)) continue;
								string bc = EscapeSendKeys(auditItem.Barcode.Trim());
								decimal qty = auditItem.CountedQty > 0 ? auditItem.CountedQty : 1m;

								int qInt = (int)qty;
								for (int q = 0; q < qInt; q++)
								{
									if (AutoPressEnter)
									{
										System.Windows.Forms.SendKeys.SendWait(bc + "{ENTER}");
									}
									else
									{
										System.Windows.Forms.SendKeys.SendWait(bc);
									}
									await Task.Delay(50);
								}
							}
						});
					}

					// Queued on both paths, before any replayed keystrokes finish. The message
					// counts every item in the batch, including skipped and unmatched ones.
					SendPayload(new RemoteScanPayload
					{
						Type = "ack",
						AckType = "found",
						Message = $"Successfully synced {payload.AuditItems.Count} audit items.",
						Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
					});
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error processing Audit Sync batch");
				}
			}));
		}

		/// <summary>
		/// Searches depth-first, testing each child before descending into it, and returns the
		/// first match or null; a null parent gives null.
		/// </summary>
		private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
		{
			if (parent == null) return null;
			int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < count; i++)
			{
				var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
				if (child is T t) return t;
				var res = FindVisualChild<T>(child);
				if (res != null) return res;
			}
			return null;
		}

		/// <summary>
		/// Wraps SendKeys control characters in braces so the text is typed literally.
		/// </summary>
		private static string EscapeSendKeys(string text)
		{
			// Example: "a+b{c}" becomes "a{+}b{{}c{}}", so each special character is sent as a
			// literal key.
			var sb = new System.Text.StringBuilder(text.Length);
			foreach (char c in text)
			{
				if ("+^%~(){}[]".IndexOf(c) >= 0)
					sb.Append('{').Append(c).Append('}');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		private void HandleGetTemplatesRequest()
		{
			// Only Id and Name are sent. An exception here reaches the catch around HandlePayload
			// in OnWebMessageReceived, and then no reply is sent.
			var templates = LabelPrintService.GetAvailableTemplates()
				.Select(t => new TemplateDto { Id = t.Id, Name = t.Name })
				.ToList();

			SendPayload(new RemoteScanPayload
			{
				Type = "get_templates_response",
				Templates = templates
			});
		}

		/// <summary>
		/// Sends payload back to the connected mobile phone via WebRTC DataConnection.
		/// </summary>
		public void SendPayload(RemoteScanPayload payload)
		{
			// Payloads are dropped without notice when no WebView exists, so nothing is queued
			// before Start or after Stop.
			if (payload == null || _headlessWebView == null)
				return;

			var targetDispatcher = _wpfDispatcher ?? System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
			targetDispatcher.BeginInvoke(new Action(async () =>
			{
				try
				{
					string jsonPayload = JsonConvert.SerializeObject(payload);
					// Serialized twice: first to JSON, then into a JavaScript string literal, so
					// the page receives a string that sendPayloadToPhone parses back into an
					// object. Example: JSON {"a":1} becomes sendPayloadToPhone("{\"a\":1}");.
					string script = $"sendPayloadToPhone({JsonConvert.SerializeObject(jsonPayload)});";

					// A WebView whose core is not yet initialized skips the send. The script's
					// true/false result is not read; a closed connection shows up later as a
					// send_error message.
					if (_headlessWebView.CoreWebView2 != null)
					{
						await _headlessWebView.ExecuteScriptAsync(script);
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error executing script to send payload to phone");
				}
			}));
		}

		/// <summary>
		/// Stops the peer session.
		/// </summary>
		public void Stop()
		{
			try
			{
				// State is reset and ConnectionStateChanged is raised synchronously on the calling
				// thread, while disposal is queued on the dispatcher.
				_isConnecting = false;
				if (IsPhoneConnected)
				{
					IsPhoneConnected = false;
					ConnectionStateChanged?.Invoke(this, false);
				}

				var targetDispatcher = _wpfDispatcher ?? System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
				targetDispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						// Both fields are nulled after disposal, so the next Start builds a new
						// WebView and window.
						if (_headlessWebView != null)
						{
							_headlessWebView.Dispose();
							_headlessWebView = null;
						}
						if (_headlessHwndSource != null)
						{
							_headlessHwndSource.Dispose();
							_headlessHwndSource = null;
						}
					}
					catch { }
				}));

				// Raised even if the host was never started.
				StatusMessageChanged?.Invoke(this, "Disconnected");
			}
			catch (Exception ex)
			{
				_logger.Debug(ex, "Quietly stopped PeerScannerService");
			}
		}

		public void Dispose()
		{
			// Dispose delegates all cleanup to Stop after setting the flag.
			_isDisposed = true;
			Stop();
		}
	}
}
