// A stand-in for the Android platform, for running the app here: the WebView, which fetches pages over HTTP and runs their scripts in Jint.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Views;
using Jint;
using Jint.Native.Json;

namespace Android.Webkit;

public enum MixedContentHandling { CompatibilityMode = 2 }

public class WebSettings
{
    /// <summary>
    /// These flags are stored but change nothing in this stub; of the settings, only
    /// UserAgentString is read, for the request header.
    /// </summary>
    public bool JavaScriptEnabled, DomStorageEnabled, DatabaseEnabled, UseWideViewPort, LoadWithOverviewMode, BuiltInZoomControls,
        DisplayZoomControls, JavaScriptCanOpenWindowsAutomatically, MediaPlaybackRequiresUserGesture;
    public MixedContentHandling MixedContentMode;
    public string UserAgentString = "Mozilla/5.0 (Linux; Android 14; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0 Mobile Safari/537.36";
    public void SetSupportZoom(bool support) { }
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

class MainFrameRequest(string url) : IWebResourceRequest
{
    public Net.Uri Url => Net.Uri.Parse(url);
    public bool IsForMainFrame => true;
}

public class WebResourceError
{
    public string Description { get; init; }
}

public class WebResourceResponse
{
    public int StatusCode { get; init; }
}

public class WebChromeClient : Java.Lang.Object { }

public class WebViewClient : Java.Lang.Object
{
    public virtual void OnPageFinished(WebView view, string url) { }
    public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
    public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
    public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
}

public class WebView(Context context) : View(context)
{
    // The page's window: document events, Event, and location.href, whose setter navigates.
    const string Window = "var window=this;function Event(type){this.type=type}"
        + "var document={listeners:{},addEventListener:function(t,f){(this.listeners[t]=this.listeners[t]||[]).push(f)},"
        + "dispatchEvent:function(e){(this.listeners[e.type]||[]).forEach(function(f){f(e)});return true}};"
        + "window.location={get href(){return pageUrl},set href(u){navigate(String(u))}};";

    // An entry shows the page fetched from Url, or else its Html.
    record Entry(string Url, string Html, string BaseUrl);
    readonly List<Entry> _history = new();
    int _index = -1, _loads;
    string _html = "", _navigation;
    Engine _js;
    WebViewClient _client = new();

    public WebSettings Settings { get; } = new();
    public string Url => _index < 0 ? null : _history[_index].Url;
    public static void SetWebContentsDebuggingEnabled(bool enabled) { }
    public void SetWebViewClient(WebViewClient client) => _client = client;
    /// <summary>
    /// The chrome client is dropped, so none of its callbacks run here.
    /// </summary>
    public void SetWebChromeClient(WebChromeClient client) { }
    /// <summary>
    /// Fetches the page and runs its scripts before returning, where Android's LoadUrl returns at
    /// once and loads in the background.
    /// </summary>
    public void LoadUrl(string url) => Open(new Entry(url, null, url));
    public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) =>
        Open(new Entry(historyUrl ?? "about:blank", data, baseUrl ?? "about:blank"));
    public void Reload() => Show(_history[_index]);
    public bool CanGoBack() => _index > 0;
    public void GoBack() => Show(_history[--_index]);

    /// <summary>
    /// The script runs and the callback fires before this returns, where Android evaluates
    /// asynchronously and calls back later on the UI thread.
    /// </summary>
    public void EvaluateJavascript(string script, IValueCallback callback)
    {
        var json = Run(script);
        callback?.OnReceiveValue(new Java.Lang.String { Text = json });
    }

    void Open(Entry entry)
    {
        _history.RemoveRange(_index + 1, _history.Count - _index - 1);
        _history.Add(entry);
        _index++;
        Show(entry);
    }

    // A load started from a callback, or by a script of the page, is the one that stays.
    void Show(Entry entry)
    {
        var load = ++_loads;
        var html = entry.Html ?? Fetch(entry.Url);
        if (load != _loads) return;
        _html = html;
        _js = new Engine();
        _js.SetValue("pageUrl", entry.BaseUrl).SetValue("navigate", new Action<string>(url => _navigation = url)).Execute(Window);
        foreach (Match script in Regex.Matches(html, "(?si)<script[^>]*>(.*?)</script>"))
        {
            Run(script.Groups[1].Value);
            if (load != _loads) return;
        }
        _client.OnPageFinished(this, entry.Url);
    }

    string Fetch(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
            using var response = http.GetAsync(url).GetAwaiter().GetResult();
            if ((int)response.StatusCode >= 400)
                _client.OnReceivedHttpError(this, new MainFrameRequest(url), new WebResourceResponse { StatusCode = (int)response.StatusCode });
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _client.OnReceivedError(this, new MainFrameRequest(url), new WebResourceError { Description = e.Message });
            return "";
        }
    }

    // Runs a script in the page and gives its value as JSON; a navigation it asked for follows.
    internal string Run(string script)
    {
        string json;
        try
        {
            var value = _js.Evaluate(script);
            json = value.IsUndefined() ? "null" : new JsonSerializer(_js).Serialize(value).ToString();
        }
        catch (Exception e) when (e is Jint.Runtime.JavaScriptException or Acornima.ParseErrorException)
        {
            Context.Device.Print("Script error: " + e.Message);
            json = "null";
        }
        if (_navigation is { } url)
        {
            _navigation = null;
            Navigate(url);
        }
        return json;
    }

    void Navigate(string url)
    {
        try { url = new Uri(new Uri(_history[_index].BaseUrl), url).ToString(); } catch (UriFormatException) { }
        if (!_client.ShouldOverrideUrlLoading(this, new MainFrameRequest(url))) LoadUrl(url);
    }

    IEnumerable<(string Text, string Href)> Links() =>
        Regex.Matches(_html, "(?si)<a\\s[^>]*href=(['\"])(.*?)\\1[^>]*>(.*?)</a>")
            .Select(m => (Text(m.Groups[3].Value).Trim(), WebUtility.HtmlDecode(m.Groups[2].Value)));

    internal void TapLink(string text)
    {
        var link = Links().FirstOrDefault(l => l.Text.Contains(text) || l.Href.Contains(text));
        if (link.Href == null) Context.Device.Print("No link: " + text); else Navigate(link.Href);
    }

    static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "(?si)<(script|style)[^>]*>.*?</\\1>", ""), "<[^>]*>", "\n"));

    internal override void Render(StringBuilder sb)
    {
        sb.Append("web: " + Url);
        foreach (var line in Text(_html).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)) sb.Append("\n| " + line);
        foreach (var (text, href) in Links()) sb.Append($"\n| link: {text} -> {href}");
    }
}
