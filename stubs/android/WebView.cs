// A stand-in for the Android platform, for running the app here: the WebView.
using System.Text;
using Android.Content;
using Android.Views;

namespace Android.Webkit
{
    public enum MixedContentHandling { AlwaysAllow, NeverAllow, CompatibilityMode }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DatabaseEnabled { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; }
        public MixedContentHandling MixedContentMode { get; set; }
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 14; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0 Mobile Safari/537.36";
        internal bool SupportZoom;
        public void SetSupportZoom(bool support) => SupportZoom = support;
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Net.Uri Url { get; }
        bool IsForMainFrame { get; }
    }

    public class WebResourceError
    {
        public string Description { get; }
    }

    public class WebResourceResponse
    {
        public int StatusCode { get; }
    }

    public class WebChromeClient : Java.Lang.Object { }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
    }

    public class WebView : View
    {
        WebViewClient _client = new();
        public WebView(Context context) : base(context) { }
        public WebSettings Settings { get; } = new();
        public string Url { get; private set; }
        public static void SetWebContentsDebuggingEnabled(bool enabled) { }
        public void SetWebViewClient(WebViewClient client) => _client = client;
        public void SetWebChromeClient(WebChromeClient client) { }
        public void LoadUrl(string url) => Url = url;
        public void Reload() { }
        public bool CanGoBack() => false;
        public void GoBack() { }
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Url = historyUrl ?? "about:blank";
        public void EvaluateJavascript(string script, IValueCallback callback) { }
        internal override void Render(StringBuilder sb) => sb.Append("web: " + Url);
    }
}
