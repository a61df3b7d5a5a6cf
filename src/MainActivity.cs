using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CaissePrinter
{
    // Loads the POS website in an Android WebView and installs a small JS shim so the site's
    // "AndroidPrinter" print calls reach a Bluetooth printer. Draws edge-to-edge below the system bars.
    [Activity(Label = "@string/app_name", MainLauncher = true,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation
                             | Android.Content.PM.ConfigChanges.ScreenSize
                             | Android.Content.PM.ConfigChanges.KeyboardHidden)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Loaded on first run, and used by IsPosPage, ShowLoadError and ShowUrlDialog whenever no
        /// address has been saved.
        /// </summary>
        const string DefaultUrl = "https://pos.example";
        const string AppVersion = "v9";
        /// <summary>
        /// Service record UUID passed to CreateRfcommSocketToServiceRecord when connecting to the
        /// saved printer.
        /// </summary>
        static readonly UUID SppUuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Request code sent with the Bluetooth permission request.
        /// </summary>
        const int ReqBt = 1001;

        /// <summary>
        /// Stays null until the try block in OnCreate builds it, so it is null on the crash screen;
        /// OnKeyDown checks for that.
        /// </summary>
        WebView _web;
        /// <summary>
        /// The "caisse" preferences file, with keys pos_url, printer_mac, printer_name and
        /// last_crash; last_crash is written by MainApplication.
        /// </summary>
        ISharedPreferences _prefs;

        // JS shim injected into the website.
        internal const string Shim =
            "window.AndroidPrinter={isAvailable:function(){return true;},printBase64:function(b){window.__caisseData=b;window.location.href='caisseprint://print';},choosePrinter:function(){window.location.href='caisseprint://choose';},getPrinterName:function(){return '';}};document.dispatchEvent(new Event('caisseapp-ready'));";

        /// <summary>
        /// Builds the screen in code as a vertical root holding the bar and the WebView, and the
        /// WebView takes all leftover height through height 0 and weight 1.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ActionBar?.Hide();
            _prefs = GetSharedPreferences("caisse", FileCreationMode.Private);

            // If the previous launch crashed, show the saved error + a way forward instead of crash-looping.
            var pending = _prefs.GetString("last_crash", null);
            // The crash text is removed before it is shown, so the next launch starts normally
            // even if this one is closed from the error screen.
            if (!string.IsNullOrEmpty(pending))
            {
                _prefs.Edit().Remove("last_crash").Apply();
                ShowErrorScreen("The app crashed on the previous launch:\n\n" + pending);
                // Returning here leaves _web null and skips loading the site entirely.
                return;
            }

            try
            {
                // ---- root layout ----
                var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
                root.SetBackgroundColor(Color.ParseColor("#0f172a"));
                // API 30 and later get explicit inset padding from SystemBarsInsetsListener, which
                // relies on the WindowInsets.Type API of that level; older versions fall back to
                // fitsSystemWindows.
                if ((int)Build.VERSION.SdkInt >= 30)
                    root.SetOnApplyWindowInsetsListener(new SystemBarsInsetsListener());
                else
                    root.SetFitsSystemWindows(true);

                // ---- thin app bar ----
                var bar = new LinearLayout(this) { Orientation = Orientation.Horizontal };
                bar.SetBackgroundColor(Color.ParseColor("#0f172a"));
                bar.SetPadding(16, 8, 16, 8);
                bar.SetGravity(GravityFlags.CenterVertical);
                var title = new TextView(this) { Text = "Caisse.pro " + AppVersion };
                title.SetTextColor(Color.White); title.TextSize = 15; title.Gravity = GravityFlags.CenterVertical;
                // Width 0 with weight 1 lets the title take whatever width the three buttons
                // leave.
                bar.AddView(title, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
                bar.AddView(BarButton("⚙ Address", (s, e) => ShowUrlDialog()));
                bar.AddView(BarButton("🖨 Printer", (s, e) => ShowPrinterPicker()));
                // _web is assigned further down, but this lambda reads it only on click, after
                // OnCreate has finished.
                bar.AddView(BarButton("⟳", (s, e) => _web.Reload()));
                root.AddView(bar, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));

                // ---- the website, inside the app ----
                _web = new WebView(this);
                var ws = _web.Settings;
                ws.JavaScriptEnabled = true;
                ws.DomStorageEnabled = true;
                ws.DatabaseEnabled = true;
                ws.UseWideViewPort = true; ws.LoadWithOverviewMode = true;
                ws.SetSupportZoom(true); ws.BuiltInZoomControls = true; ws.DisplayZoomControls = false;
                ws.JavaScriptCanOpenWindowsAutomatically = true;
                ws.MediaPlaybackRequiresUserGesture = false;
                ws.MixedContentMode = Android.Webkit.MixedContentHandling.CompatibilityMode;
                // Drops the WebView marker "; wv" from the user agent; any failure reading or
                // setting it is ignored.
                try { if (!string.IsNullOrEmpty(ws.UserAgentString)) ws.UserAgentString = ws.UserAgentString.Replace("; wv", ""); } catch { }
                WebView.SetWebContentsDebuggingEnabled(true);     // chrome://inspect

                _web.SetWebViewClient(new InAppClient(this));
                _web.SetWebChromeClient(new WebChromeClient());

                root.AddView(_web, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1f));
                SetContentView(root);

                // Requested before loading so that a later print already has the permission on API
                // 31 and later; the request does not hold up the page load.
                RequestBtPermissionIfNeeded();

                var saved = _prefs.GetString("pos_url", null);
                if (string.IsNullOrWhiteSpace(saved))
                {
                    _web.LoadUrl(DefaultUrl);
                    // The default page keeps loading behind the dialog: Load replaces it, and
                    // Cancel leaves it.
                    ShowUrlDialog();              // first run with no address: ask for the site URL
                }
                else
                {
                    _web.LoadUrl(saved);
                }
            }
            catch (Exception ex)
            {
                // Any exception while building the UI replaces the layout with the stack trace, so
                // _web may be null or only partly set up afterwards.
                ShowErrorScreen("Startup error:\n\n" + ex.ToString());
            }
        }

        /// <summary>
        /// Replaces the whole content with selectable, scrollable text so that a long stack trace
        /// can be read and copied; with no WebView, Back leaves the app.
        /// </summary>
        void ShowErrorScreen(string text)
        {
            var err = new TextView(this) { Text = text };
            err.SetPadding(36, 72, 36, 36);
            err.SetTextIsSelectable(true);
            var scroll = new ScrollView(this); scroll.AddView(err);
            SetContentView(scroll);
        }

        // A small flat button for the top bar.
        TextView BarButton(string text, EventHandler onClick)
        {
            var b = new TextView(this) { Text = text, Clickable = true, Focusable = true };
            b.SetTextColor(Color.White); b.TextSize = 13;
            b.SetBackgroundColor(Color.ParseColor("#334155"));
            b.SetPadding(28, 16, 28, 16); b.Gravity = GravityFlags.Center;
            b.Click += onClick;
            var lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            // The 10-pixel left margin spaces the buttons apart; these values are raw pixels, not
            // density-scaled.
            lp.SetMargins(10, 0, 0, 0);
            b.LayoutParameters = lp;
            return b;
        }

        // Shim called ReadAndPrint via location change — fetch the captured base64 and print it.
        internal void ReadAndPrint()
        {
            // EvaluateJavascript hands back the value as JSON, so a string arrives wrapped in
            // double quotes and an unset global arrives as the text null.
            _web.EvaluateJavascript("window.__caisseData", new ValueCb(json =>
            {
                // The page may have navigated away while the script ran, so data is printed only
                // when the current page is on the configured site.
                if (!IsPosPage(_web.Url)) return;
                var s = (json ?? "").Trim();
                // Strips the JSON quotes, so "\"QUJD\"" becomes QUJD.
                if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
                // A page that never set the global gives the text null, which is skipped here
                // along with blank results.
                if (!string.IsNullOrWhiteSpace(s) && s != "null")
                    PrintBase64(s);
            }));
        }

        // True when the page shown is on the configured POS site (same scheme, host and port).
        bool IsPosPage(string url)
        {
            // Compares against the value ShowUrlDialog saved, or against DefaultUrl when none is
            // saved.
            var pos = _prefs.GetString("pos_url", null);
            if (string.IsNullOrWhiteSpace(pos)) pos = DefaultUrl;
            if (!Uri.TryCreate(pos.Trim(), UriKind.Absolute, out var home) || !Uri.TryCreate(url ?? "", UriKind.Absolute, out var page)) return false;
            return string.Equals(home.Scheme, page.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(home.Host, page.Host, StringComparison.OrdinalIgnoreCase)
                && home.Port == page.Port;
        }

        // A load failure (most often: no internet) — show a clear screen instead of the browser error,
        // with an offline till, a retry of the failed address, and a way to change the address.
        internal void ShowLoadError(string reason, string failedUrl)
        {
            // Trailing slashes are trimmed so the offline link becomes origin plus /POS/Offline
            // without a double slash; any path in the saved address stays in the link.
            var origin = (_prefs.GetString("pos_url", DefaultUrl) ?? DefaultUrl).TrimEnd('/');
            // reason and failedUrl are escaped with SecurityElement.Escape before they are put
            // into the markup.
            var html = "<html><head><meta name='viewport' content='width=device-width,initial-scale=1'></head>"
                     + "<body style=\"font-family:sans-serif;padding:24px;color:#1f2937\">"
                     + "<h2>Couldn't load the POS</h2>"
                     + "<p style='color:#b91c1c'>" + System.Security.SecurityElement.Escape(reason) + "</p>"
                     + "<p style='color:#6b7280;word-break:break-all'>" + System.Security.SecurityElement.Escape(failedUrl) + "</p>"
                     + "<p><a href='" + origin + "/POS/Offline' style='display:inline-block;padding:12px 18px;background:#15803d;color:#fff;border-radius:8px;text-decoration:none;font-weight:600'>&#128179; Open the offline till (works without internet)</a></p>"
                     + "<p>Or check the address / connection, then:</p>"
                     + "<p><a href='caisseprint://settings' style='display:inline-block;padding:10px 16px;background:#2563eb;color:#fff;border-radius:8px;text-decoration:none'>Set POS address</a>"
                     + " &nbsp; <a href='" + System.Security.SecurityElement.Escape(failedUrl) + "' style='display:inline-block;padding:10px 16px;background:#e5e7eb;color:#111;border-radius:8px;text-decoration:none'>Retry</a></p>"
                     + "<p style='color:#6b7280;font-size:13px'>Sales made offline are saved on this device and upload automatically when the connection returns.</p>"
                     + "</body></html>";
            _web.LoadDataWithBaseURL(null, html, "text/html", "utf-8", null);
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back moves through the browser history first and leaves the app only when there is
            // none, or no browser (the crash and startup error screens).
            if (keyCode == Keycode.Back && _web != null && _web.CanGoBack()) { _web.GoBack(); return true; }
            return base.OnKeyDown(keyCode, e);
        }

        void RequestBtPermissionIfNeeded()
        {
            // BLUETOOTH_CONNECT is a runtime permission from API 31, and earlier versions need
            // nothing at run time. Only CONNECT is checked, but SCAN is requested along with it.
            if ((int)Build.VERSION.SdkInt >= 31 && CheckSelfPermission("android.permission.BLUETOOTH_CONNECT") != Android.Content.PM.Permission.Granted)
                RequestPermissions(new[] { "android.permission.BLUETOOTH_CONNECT", "android.permission.BLUETOOTH_SCAN" }, ReqBt);
        }

        // "Change address".
        public void ShowUrlDialog()
        {
            // Prefills the field with the saved address, or with DefaultUrl before one is saved.
            var current = _prefs.GetString("pos_url", DefaultUrl);
            var input = new EditText(this) { Text = current, Hint = "https://pos.example  or  http://192.168.1.50:5199" };
            new AlertDialog.Builder(this).SetTitle("POS address").SetMessage("Enter the web address of your POS")
                .SetView(input)
                .SetPositiveButton("Load", (s, e) => {
                    var url = (input.Text ?? "").Trim();
                    // An empty entry closes the dialog without saving or loading anything.
                    if (url.Length == 0) return;
                    if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
                    // Saved before loading so that IsPosPage already recognises the new site when
                    // the page asks to print.
                    _prefs.Edit().PutString("pos_url", url).Apply();
                    _web.LoadUrl(url);
                })
                .SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null)
                .Show();
        }

        // --- Bluetooth printer ---
        public void ShowPrinterPicker()
        {
            // Lists only devices already paired in Android settings, and starts no scan.
            var adapter = GetAdapter();
            if (adapter == null) { Toast("Bluetooth is not available on this device"); return; }
            List<Android.Bluetooth.BluetoothDevice> bonded;
            // On API 31 and later, reading bonded devices throws SecurityException when
            // BLUETOOTH_CONNECT was not granted.
            try { bonded = adapter.BondedDevices?.ToList() ?? new List<Android.Bluetooth.BluetoothDevice>(); }
            catch (Java.Lang.SecurityException) { Toast("Bluetooth permission denied — allow it in app settings"); return; }
            if (bonded.Count == 0) { Toast("No paired devices. Pair the printer in Android Settings first."); return; }
            // Each entry shows the name and the MAC on two lines, and the tapped index maps
            // straight back into bonded.
            var names = bonded.Select(d => d.Name + "\n" + d.Address).ToArray();
            new AlertDialog.Builder(this).SetTitle("Choose label printer")
                .SetItems(names, (s, e) => {
                    var d = bonded[e.Which];
                    // PrintBase64 reads only printer_mac; the name is stored alongside it.
                    _prefs.Edit().PutString("printer_mac", d.Address).PutString("printer_name", d.Name).Apply();
                    Toast("Printer set: " + d.Name);
                }).Show();
        }

        Android.Bluetooth.BluetoothAdapter GetAdapter()
        {
            // Returns null when there is no Bluetooth service or adapter, and callers treat null
            // as Bluetooth being unavailable.
            var mgr = (Android.Bluetooth.BluetoothManager)GetSystemService(BluetoothService);
            return mgr?.Adapter;
        }

        /// <summary>
        /// Decodes on the calling thread so that bad data is reported at once, then runs the
        /// blocking connect and write on a thread-pool thread.
        /// </summary>
        public void PrintBase64(string b64)
        {
            byte[] data;
            try { data = Convert.FromBase64String(b64); } catch { Toast("Invalid label data"); return; }
            Task.Run(() =>
            {
                try
                {
                    var adapter = GetAdapter();
                    // Toast posts to the UI thread itself, so it can be called from this worker
                    // thread.
                    if (adapter == null || !adapter.IsEnabled) { Toast("Please turn on Bluetooth"); return; }
                    var mac = _prefs.GetString("printer_mac", null);
                    // The picker has to open on the UI thread. This print request is dropped, so
                    // the page must send it again once a printer is chosen.
                    if (string.IsNullOrEmpty(mac)) { RunOnUiThread(() => ShowPrinterPicker()); Toast("Choose the printer, then print again"); return; }
                    var dev = adapter.GetRemoteDevice(mac);
                    if (dev == null) { Toast("Saved printer not found — choose it again"); return; }
                    // An active discovery slows RFCOMM connections, so it is cancelled before
                    // connecting.
                    adapter.CancelDiscovery();
                    using (var sock = dev.CreateRfcommSocketToServiceRecord(SppUuid))
                    {
                        // Blocks until the connection is made, or throws IOException, which is
                        // caught below.
                        sock.Connect();
                        using (var outs = sock.OutputStream)
                        {
                            outs.Write(data, 0, data.Length);
                            outs.Flush();
                            // Gives the link 400 ms to deliver the written bytes before the stream
                            // and socket are closed.
                            System.Threading.Thread.Sleep(400);
                        }
                        sock.Close();
                        Toast("Label sent to printer");
                    }
                }
                catch (Java.IO.IOException ex) { Toast("Could not reach the printer: " + ex.Message); }
                catch (Java.Lang.SecurityException) { Toast("Bluetooth permission denied — allow it in app settings"); }
                catch (Exception ex) { Toast("Print error: " + ex.Message); }
            });
        }

        /// <summary>
        /// Can be called from any thread, because the toast is posted to the UI thread.
        /// </summary>
        public void Toast(string msg)
        {
            RunOnUiThread(() => Android.Widget.Toast.MakeText(this, msg, ToastLength.Long).Show());
        }
    }

    // Intercepts the shim's secondary navigations (caisseprint://...) and acts on them in the app.
    internal class InAppClient : WebViewClient
    {
        readonly MainActivity _activity;
        public InAppClient(MainActivity activity) { _activity = activity; }

        /// <summary>
        /// Runs after every page load, including the load-error page, so window.AndroidPrinter is
        /// defined again on each new page and the page's caisseapp-ready listeners are notified.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            view?.EvaluateJavascript(MainActivity.Shim, null);
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            // A null request or URL becomes an empty string, which Handle hands to the
            // external-intent attempt, and the navigation is blocked.
            return Handle(request?.Url?.ToString() ?? "", view);
        }
        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            // Only main-frame failures replace the page, so a broken image or script leaves the
            // site on screen.
            if (request != null && request.IsForMainFrame)
                _activity.RunOnUiThread(() => _activity.ShowLoadError(error?.Description ?? "Network error", request.Url?.ToString() ?? ""));
        }
        public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
        {
            // A status of 400 or above on the main document shows the error page with the code,
            // for example "Server returned 502".
            if (request != null && request.IsForMainFrame && errorResponse != null && errorResponse.StatusCode >= 400)
                _activity.RunOnUiThread(() => _activity.ShowLoadError($"Server returned {errorResponse.StatusCode}", request.Url?.ToString() ?? ""));
        }

        bool Handle(string url, WebView view)
        {
            if (url.StartsWith("caisseprint://print"))   { _activity.RunOnUiThread(() => _activity.ReadAndPrint());       return true; }
            if (url.StartsWith("caisseprint://choose"))  { _activity.RunOnUiThread(() => _activity.ShowPrinterPicker()); return true; }
            if (url.StartsWith("caisseprint://settings")){ _activity.RunOnUiThread(() => _activity.ShowUrlDialog());    return true; }
            if (url.StartsWith("caisseprint://reload"))  { _activity.RunOnUiThread(() => view?.Reload());                return true; }
            if (url.StartsWith("http://") || url.StartsWith("https://")) return false;   // normal navigation
            try { view?.Context?.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url))); } catch { }
            return true;
        }
    }

    /// <summary>
    /// Adapts a C# delegate to the Java IValueCallback that EvaluateJavascript expects, passing on
    /// the result's string form or null.
    /// </summary>
    internal class ValueCb : Java.Lang.Object, IValueCallback
    {
        readonly Action<string> _cb;
        public ValueCb(Action<string> cb) { _cb = cb; }
        public void OnReceiveValue(Java.Lang.Object value) { _cb(value != null ? value.ToString() : null); }
    }

    /// <summary>
    /// Pins the root view below the Android status bar + above the nav bar, and pads it for the display cutout.
    /// </summary>
    internal class SystemBarsInsetsListener : Java.Lang.Object, View.IOnApplyWindowInsetsListener
    {
        public WindowInsets OnApplyWindowInsets(View v, WindowInsets insets)
        {
            // The display cutout is included so that content also stays clear of a notch, not just
            // the status and navigation bars.
            var types = WindowInsets.Type.SystemBars() | WindowInsets.Type.DisplayCutout();
            Android.Graphics.Insets i = insets.GetInsets(types);
            v.SetPadding(i.Left, i.Top, i.Right, i.Bottom);
            // Consumed stops the insets from reaching child views, so the WebView is not padded a
            // second time.
            return WindowInsets.Consumed;
        }
    }
}
