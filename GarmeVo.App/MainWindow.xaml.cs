/*
 * Hosts the app's HTML interface in WebView2, served from the local wwwroot folder, and passes
 * JSON messages between that page and BridgeRouter. The constructor hands the router callbacks for
 * folder and file pickers, event pushes, tray toggling and shutdown. It also starts a background
 * wait on named events, so another launch can bring this window forward and the installer can ask
 * it to close. Loaded configures WebView2, confines navigation to the virtual host and loads
 * index.html. Closing either hides the window to the tray or, on a real exit, confirms and cancels
 * running maintenance and then releases services, watchers and the tray icon.
 * HandleSafeCloseRequest sets _forceExit before calling Close, which is what lets a close get past
 * the tray-hide branch.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarmeVo.App.Bridge;
using Microsoft.Web.WebView2.Core;

namespace GarmeVo.App
{
    /// <summary>
    /// Hosts the WebView2 UI over a local virtual host and wires the JS bridge.
    /// All UI content is local to the app directory: navigation stays on
    /// https://telsavo.local/ and every other navigation or new window is blocked.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// VirtualHost is mapped to wwwroot, and VirtualOriginPrefix is the string checked on
        /// navigation and on incoming web messages. Both must name the same host, or the page's own
        /// navigation and messages would be rejected.
        /// </summary>
        private const string VirtualHost = "telsavo.local";
        private const string VirtualOriginPrefix = "https://telsavo.local/";
        private readonly BridgeRouter _router;

        // --- Native System Tray Support ---
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// While this is true, closing the window hides it instead of exiting. _forceExit overrides
        /// that so a confirmed exit really closes.
        /// </summary>
        private bool _trayEnabled = false;
        private bool _forceExit = false;
        /// <summary>
        /// The shutdown and bring-to-front names come from App constants, so other processes can
        /// signal this window.
        /// </summary>
        private EventWaitHandle? _shutdownSignalEvent;
        private EventWaitHandle? _legacyShutdownSignalEvent;
        private EventWaitHandle? _bringToFrontEvent;
        private CancellationTokenSource? _ipcWatcherCts;
        /// <summary>
        /// Volatile because EmitEventToUi reads it on whatever thread calls it, not only on the UI
        /// thread.
        /// </summary>
        private volatile bool _uiClosed;

        public MainWindow()
        {
            InitializeComponent();
            // The router never touches the window directly. Every UI-side effect it needs goes
            // through one of these callbacks.
            _router = new BridgeRouter(App.SharedLog, PickFolderAsync, PickFileAsync, EmitEventToUi, RequestElevatedRestart, SetTrayMonitorEnabled, RequestGracefulShutdown);
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            // Marks the UI as gone, so events emitted after teardown are dropped instead of posted
            // to a disposed WebView.
            Closed += delegate { _uiClosed = true; };
            // Started in the constructor, before Loaded, so signals that arrive early are still
            // caught and queued on the dispatcher.
            StartIpcWatchers();
        }

        private void StartIpcWatchers()
        {
            try
            {
                // Creating an event with a name opens the same kernel event another process
                // created under that name. AutoReset means each Set wakes one wait and resets
                // itself.
                _shutdownSignalEvent = new EventWaitHandle(false, EventResetMode.AutoReset, App.GracefulShutdownEventName);
                try
                {
                    // If this event can't be created, the field stays null and the watcher simply
                    // doesn't include it.
                    _legacyShutdownSignalEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "GarmeVo_GracefulShutdown_Event");
                }
                catch
                {
                }
                _bringToFrontEvent = new EventWaitHandle(false, EventResetMode.AutoReset, App.BringToFrontEventName);
                _ipcWatcherCts = new CancellationTokenSource();
                var ct = _ipcWatcherCts.Token;
                Task.Run(() =>
                {
                    // Order matters: WaitAny returns a position, so index 0 is shutdown, 1 is
                    // bring-to-front, 2 is cancellation and 3 (if present) is the legacy shutdown
                    // event.
                    var handles = new List<WaitHandle>
                    {
                        _shutdownSignalEvent,
                        _bringToFrontEvent,
                        ct.WaitHandle
                    };
                    if (_legacyShutdownSignalEvent is not null)
                    {
                        handles.Add(_legacyShutdownSignalEvent);
                    }
                    var handlesArr = handles.ToArray();

                    while (!ct.IsCancellationRequested)
                    {
                        // When several handles are signaled at once, WaitAny reports the lowest
                        // index, so cancellation wins over the legacy event.
                        var index = WaitHandle.WaitAny(handlesArr);
                        if (index == 2 || ct.IsCancellationRequested)
                        {
                            break;
                        }

                        if (index == 1)
                        {
                            // BeginInvoke queues the work without waiting, so the watcher thread
                            // never blocks on a busy UI thread.
                            Dispatcher.BeginInvoke(new Action(RestoreWindow));
                        }
                        else
                        {
                            // Reached for index 0 or 3. Both shutdown events are treated as
                            // installer requests and get the installer wording in the prompt.
                            Dispatcher.BeginInvoke(new Action(() => HandleSafeCloseRequest(fromInstaller: true)));
                        }
                    }
                }, ct);
            }
            catch (Exception ex)
            {
                // If the watchers can't start, the error is logged and the window still runs, just
                // without cross-process signals.
                App.SharedLog.LogError("MainWindow.IpcWatchers", ex);
            }
        }

        /// <summary>
        /// The language code comes from the router. Each message has a {0} slot for the maintenance
        /// summary, and any unlisted language falls back to English.
        /// </summary>
        private (string title, string installerMessage, string normalMessage, string openItem, string exitItem) GetLocalizedNativeStrings()
        {
            var lang = _router.GetCurrentLanguage();
            return lang switch
            {
                "zh-CN" => ("Telsavo — 维护任务正在进行", "Telsavo 安装程序请求关闭 Telsavo，但当前有维护操作正在运行：\n\n• {0}\n\n是否安全停止该任务并关闭 Telsavo 以继续安装？", "当前有维护操作正在运行：\n\n• {0}\n\n是否安全停止并关闭 Telsavo？", "打开 Telsavo", "退出 Telsavo"),
                "pt" => ("Telsavo — Tarefa de Manutenção Ativa", "O instalador do Telsavo pediu para fechar o Telsavo, mas uma tarefa de manutenção está em curso:\n\n• {0}\n\nDeseja parar a tarefa em segurança e fechar o Telsavo para continuar?", "Uma tarefa de manutenção está em curso:\n\n• {0}\n\nDeseja parar em segurança e fechar o Telsavo?", "Abrir o Telsavo", "Sair do Telsavo"),
                "es" => ("Telsavo — Tarea de Mantenimiento Activa", "El instalador de Telsavo solicitó cerrar Telsavo, pero hay una tarea de mantenimiento activa:\n\n• {0}\n\n¿Deseas detenerla de forma segura y cerrar Telsavo para continuar?", "Hay una tarea de mantenimiento activa:\n\n• {0}\n\n¿Deseas detenerla de forma segura y cerrar Telsavo?", "Abrir Telsavo", "Salir de Telsavo"),
                "fr" => ("Telsavo — Tâche de maintenance active", "L'installateur Telsavo demande la fermeture de Telsavo, mais une tâche est en cours :\n\n• {0}\n\nVoulez-vous l'arrêter en toute sécurité et fermer Telsavo pour continuer ?", "Une tâche de maintenance est en cours :\n\n• {0}\n\nVoulez-vous l'arrêter en toute sécurité et fermer Telsavo ?", "Ouvrir Telsavo", "Quitter Telsavo"),
                _ => ("Telsavo — Active Maintenance Task", "The Telsavo installer requested to close Telsavo, but an active maintenance operation is currently running:\n\n• {0}\n\nDo you want to stop this task safely and close Telsavo so installation can continue?", "An active maintenance operation is currently running:\n\n• {0}\n\nDo you want to stop it safely and close Telsavo?", "Open Telsavo", "Exit Telsavo"),
            };
        }

        private void HandleSafeCloseRequest(bool fromInstaller)
        {
            // An empty summary means nothing is running, so the window closes at once without a
            // prompt.
            var summary = _router.GetActiveMaintenanceSummary();
            if (!string.IsNullOrWhiteSpace(summary))
            {
                RestoreWindow();
                var strings = GetLocalizedNativeStrings();
                var promptFormat = fromInstaller ? strings.installerMessage : strings.normalMessage;
                var textMsg = string.Format(promptFormat, summary);
                // No is the default button, so pressing Enter does not stop a running task.
                var confirm = MessageBox.Show(this, textMsg, strings.title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes) return;
                _router.CancelActiveTasksForShutdown();
            }
            // Set before Close so MainWindow_Closing skips both the tray-hide branch and its own
            // second confirmation.
            _forceExit = true;
            Close();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var userDataFolder = Path.Combine(App.SharedLog.BaseDirectory, "webview2-data");
                Directory.CreateDirectory(userDataFolder);
                // A null browser folder selects the installed runtime. Profile data is kept beside
                // the app's log directory.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await WebView.EnsureCoreWebView2Async(env);

                var wwwRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
                // If wwwroot is missing, WebView2 is initialized but never navigated, and the
                // fallback panel shows the path that was checked.
                if (!Directory.Exists(wwwRoot))
                {
                    ShowFallback("UI assets folder not found at: " + wwwRoot);
                    return;
                }

                // Local-only, non-browser-like surface.
                var settings = WebView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                // DevTools are available only while a debugger is attached.
                settings.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsBuiltInErrorPageEnabled = false;
                settings.IsGeneralAutofillEnabled = false;
                settings.IsPasswordAutosaveEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;

                // The Deny access kind keeps documents from other origins from loading files under
                // this virtual host.
                WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    VirtualHost, wwwRoot, CoreWebView2HostResourceAccessKind.Deny);

                // Hard navigation lockdown: only the local virtual host is allowed.
                WebView.CoreWebView2.NavigationStarting += (_, args) =>
                {
                    // Any target outside the virtual host is cancelled. https links are handed to
                    // the default browser through the shell, and all other schemes are dropped
                    // silently.
                    if (!args.Uri.StartsWith(VirtualOriginPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        args.Cancel = true;
                        if (args.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = args.Uri,
                                    UseShellExecute = true
                                });
                            }
                            catch
                            {
                                // The link itself is untrusted; never surface the URL target in errors.
                            }
                        }
                    }
                };
                // Setting Handled without supplying a window means no popup ever opens inside the
                // app. https targets are opened externally instead.
                WebView.CoreWebView2.NewWindowRequested += (_, args) =>
                {
                    args.Handled = true;
                    if (!string.IsNullOrWhiteSpace(args.Uri) && args.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = args.Uri,
                                UseShellExecute = true
                            });
                        }
                        catch
                        {
                            // The link itself is untrusted; never surface the URL target in errors.
                        }
                    }
                };
                WebView.CoreWebView2.PermissionRequested += (_, args) =>
                {
                    // Every permission request from the page is denied, whatever kind it is.
                    args.State = CoreWebView2PermissionState.Deny;
                };

                WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                WebView.CoreWebView2.DocumentTitleChanged += (_, _) =>
                {
                    var docTitle = WebView.CoreWebView2?.DocumentTitle;
                    if (!string.IsNullOrWhiteSpace(docTitle))
                    {
                        // The page's document title is copied to the native window title on the UI
                        // thread.
                        Dispatcher.Invoke(() => Title = docTitle);
                    }
                };

                // Setting Source starts navigation, which passes the NavigationStarting check
                // because it begins with the allowed prefix.
                WebView.Source = new Uri(VirtualOriginPrefix + "index.html");
            }
            catch (Exception ex)
            {
                // Covers every failure above, including a missing WebView2 runtime, and replaces
                // the web view with a text explanation.
                App.SharedLog.LogError("MainWindow.WebView2Init", ex);
                ShowFallback(
                    "Could not start Microsoft Edge WebView2 runtime.\n\n" +
                    "Details: " + ex.Message +
                    "\n\nPlease install the official Microsoft Edge WebView2 Runtime and relaunch Telsavo.");
            }
        }

        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var source = e.Source ?? string.Empty;
                // Messages from any document not served by the virtual host are logged and
                // ignored.
                if (!source.StartsWith(VirtualOriginPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    App.SharedLog.LogInfo("Security.WebView2", "Blocked WebMessage from untrusted origin: " + source);
                    return;
                }

                var message = e.TryGetWebMessageAsString();
                // Empty or oversized messages (over 512 K characters) are dropped with no response
                // sent.
                if (string.IsNullOrWhiteSpace(message) || message.Length > 512 * 1024) return;

                // Malformed JSON throws here, and the outer catch logs it without replying.
                // Requests that have no action are dropped silently.
                BridgeRequest? request = JsonSerializer.Deserialize<BridgeRequest>(message, BridgeRouter.JsonOptions);
                if (request is null || string.IsNullOrWhiteSpace(request.Action)) return;

                // The router runs on a pool thread so slow actions don't freeze the window. The
                // reply is posted on the UI thread, where CoreWebView2 must be used.
                var response = await Task.Run(() => _router.HandleAsync(request));
                var json = JsonSerializer.Serialize(response, BridgeRouter.JsonOptions);
                Dispatcher.Invoke(() => WebView.CoreWebView2?.PostWebMessageAsString(json));
            }
            catch (Exception ex)
            {
                App.SharedLog.LogError("MainWindow.WebMessage", ex);
            }
        }

        /// <summary>
        /// Pushes unsolicited events to the page as an envelope with event and data fields,
        /// separate from request replies.
        /// </summary>
        private void EmitEventToUi(string eventName, object payload)
        {
            if (_uiClosed || Dispatcher.HasShutdownStarted) return;
            string envelope;
            try
            {
                envelope = JsonSerializer.Serialize(new { @event = eventName, data = payload }, BridgeRouter.JsonOptions);
            }
            catch (Exception ex)
            {
                App.SharedLog.LogError("MainWindow.EmitEvent:" + eventName, ex);
                return;
            }
            // InvokeAsync + close guards: never block or crash on teardown races.
            try
            {
                // InvokeAsync rather than Invoke, so a background caller never waits on, or
                // deadlocks with, the UI thread.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // Checked again inside the queued work, because the window may close between
                    // queueing and running.
                    if (_uiClosed) return;
                    try { WebView.CoreWebView2?.PostWebMessageAsString(envelope); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The dialog runs synchronously on the UI thread through Dispatcher.Invoke, so the
        /// returned task is already complete. Its result is null when the user cancels.
        /// </summary>
        private Task<string?> PickFolderAsync(string? title)
        {
            var tcs = new TaskCompletionSource<string?>();
            Dispatcher.Invoke(() =>
            {
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = title,
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = false
                };
                string? result = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
                tcs.SetResult(result);
            });
            return tcs.Task;
        }

        private Task<string?> PickFileAsync(string? title, string? filter)
        {
            var tcs = new TaskCompletionSource<string?>();
            Dispatcher.Invoke(() =>
            {
                using var dialog = new System.Windows.Forms.OpenFileDialog
                {
                    Title = title,
                    Filter = string.IsNullOrWhiteSpace(filter) ? "All Files (*.*)|*.*" : filter,
                    CheckFileExists = true,
                    Multiselect = false
                };
                string? result = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
                tcs.SetResult(result);
            });
            return tcs.Task;
        }

        /// <summary>
        /// Called by the router but only records the request; no restart happens.
        /// </summary>
        private void RequestElevatedRestart()
        {
            // The whole UI never restarts elevated; the request is only logged.
            App.SharedLog.LogInfo("Security", "Ignored whole-app elevation request; isolated ElevatedHelper is active.");
        }

        /// <summary>
        /// Routes the router's shutdown request through the same confirmation path, with installer
        /// wording.
        /// </summary>
        private void RequestGracefulShutdown()
        {
            Dispatcher.Invoke(() =>
            {
                HandleSafeCloseRequest(fromInstaller: true);
            });
        }

        /// <summary>
        /// Enabling while an icon already exists only sets the flag. Disabling removes and disposes
        /// the icon and its menu, and later closes then exit normally.
        /// </summary>
        private void SetTrayMonitorEnabled(bool enabled)
        {
            Dispatcher.Invoke(() =>
            {
                _trayEnabled = enabled;
                if (enabled && _trayIcon == null)
                {
                    var strings = GetLocalizedNativeStrings();

                    var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "GarmeVo.ico");
                    // Falls back to the system shield icon when the app's icon file is absent.
                    System.Drawing.Icon icon = File.Exists(iconPath)
                        ? new System.Drawing.Icon(iconPath)
                        : System.Drawing.SystemIcons.Shield;

                    _trayIcon = new System.Windows.Forms.NotifyIcon
                    {
                        Text = "Telsavo — System Health Monitor",
                        Icon = icon,
                        Visible = true
                    };

                    var contextMenu = new System.Windows.Forms.ContextMenuStrip();
                    contextMenu.Items.Add(strings.openItem, null, (_, _) => RestoreWindow());
                    contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                    // Exiting from the tray goes through the safe-close prompt with the normal
                    // wording and sets _forceExit when it proceeds.
                    contextMenu.Items.Add(strings.exitItem, null, (_, _) => {
                        HandleSafeCloseRequest(fromInstaller: false);
                    });

                    _trayIcon.ContextMenuStrip = contextMenu;
                    _trayIcon.DoubleClick += (_, _) => RestoreWindow();
                }
                else if (!enabled && _trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    // The menu and a loaded icon belong to this tray icon; the shared shield icon
                    // is left alone.
                    _trayIcon.ContextMenuStrip?.Dispose();
                    if (_trayIcon.Icon != System.Drawing.SystemIcons.Shield) _trayIcon.Icon?.Dispose();
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            });
        }

        private void RestoreWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // With the tray enabled, the close button just hides the window, and the tray icon
            // keeps the app reachable.
            if (_trayEnabled && !_forceExit)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                // On an unforced exit the same maintenance confirmation runs here. A forced exit
                // has already been confirmed in HandleSafeCloseRequest.
                if (!_forceExit)
                {
                    var summary = _router.GetActiveMaintenanceSummary();
                    if (!string.IsNullOrWhiteSpace(summary))
                    {
                        var strings = GetLocalizedNativeStrings();
                        var textMsg = string.Format(strings.normalMessage, summary);
                        var confirm = MessageBox.Show(this, textMsg, strings.title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                        if (confirm != MessageBoxResult.Yes)
                        {
                            e.Cancel = true;
                            return;
                        }
                        _router.CancelActiveTasksForShutdown();
                    }
                }

                // Set before services are disposed, so events they emit while shutting down are
                // dropped.
                _uiClosed = true;
                _router.DisposeBackgroundServices();
                try
                {
                    // Cancelling signals the token's wait handle at index 2, which ends the
                    // watcher loop before the events it waits on are disposed.
                    _ipcWatcherCts?.Cancel();
                    _ipcWatcherCts?.Dispose();
                    _shutdownSignalEvent?.Dispose();
                    _legacyShutdownSignalEvent?.Dispose();
                    _bringToFrontEvent?.Dispose();
                }
                catch { }

                // Disposes the tray icon here too, so it doesn't stay in the notification area
                // after the window closes.
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            }
        }

        /// <summary>
        /// Swaps the web view for a plain text panel, used when the UI can't be shown at all.
        /// </summary>
        private void ShowFallback(string message)
        {
            WebView.Visibility = Visibility.Collapsed;
            FallbackPanel.Visibility = Visibility.Visible;
            FallbackText.Text = message;
        }
    }
}
