using System.Net;
using System.Net.Sockets;
using Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the app through the shell's line handler, as a user at the start command does.
public class AppTests
{
    /// <summary>
    /// The script stores AndroidPrinter.isAvailable() in window.ready when the 'caisseapp-ready'
    /// event is dispatched, which ShimIsAnnouncedToThePage checks; the three links cover a path on
    /// the site, a tel: link and the app's own caisseprint: scheme.
    /// </summary>
    const string PosPage = "<script>document.addEventListener('caisseapp-ready', () => window.ready = AndroidPrinter.isAvailable())</script>"
        + "Till <a href='/two'>Two</a> <a href='tel:1'>Call</a> <a href='caisseprint://settings'>Settings</a>";
    /// <summary>
    /// Counts requests for / only; it is incremented with Interlocked because the server loop runs
    /// on a pool thread while the test reads it.
    /// </summary>
    static int _hits;
    /// <summary>
    /// The static initializer starts the server once, so every test shares the same site and port.
    /// </summary>
    static readonly string Site = Serve(FreePort());
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with no saved address, no grants
    /// and no crash record, while launches within one test share this folder and so see what
    /// earlier launches saved.
    /// </summary>
    readonly string _data = Directory.CreateTempSubdirectory().FullName;

    static TcpListener Listen()
    {
        // Port 0 lets the system pick a free port, which Port then reads back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Binds and then releases a port, so nothing listens there afterwards: connecting to it is
    /// refused, or Serve can take it later, as RetryLoadsTheAddressThatFailed does.
    /// </summary>
    static int FreePort()
    {
        var listener = Listen();
        var port = Port(listener);
        listener.Stop();
        return port;
    }

    // The POS site: its till at /, a server error at /fail, and a plain page at any other path.
    static string Serve(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url.AbsolutePath;
                if (path == "/") Interlocked.Increment(ref _hits);
                context.Response.StatusCode = path == "/fail" ? 500 : 200;
                // Any path other than / gets a plain body, e.g. /two gives "Page /two", which the
                // links test looks for.
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(path == "/" ? PosPage : "Page " + path));
                context.Response.Close();
            }
        });
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// API 30 is below 31, so by default no Bluetooth permission prompt appears; each call makes a
    /// new Device that replaces Device.Current over the same data folder.
    /// </summary>
    Device Launch(int api = 30)
    {
        var device = new Device(_data, api);
        device.Launch();
        return device;
    }

    Device Open(string url)
    {
        var device = Launch();
        // The address dialog shows by itself only while no address is saved; otherwise the Address
        // button opens it, and the type line fills the top dialog's EditText.
        if (!device.Screen().Contains("dialog: POS address")) device.Handle("tap Address");
        device.Handle("type " + url);
        device.Handle("tap Load");
        return device;
    }

    /// <summary>
    /// The toast can come from a thread other than the one the js line ran on, so this polls the
    /// log under its lock up to 100 times 50 ms, about five seconds; StartsWith lets the expected
    /// text be the first part of a longer toast.
    /// </summary>
    static void Print(Device device, string data, string toast)
    {
        device.Handle($"js AndroidPrinter.printBase64('{data}')");
        bool Shown() { lock (device.Log) return device.Log.Any(l => l.StartsWith("toast: " + toast)); }
        for (var i = 0; i < 100 && !Shown(); i++) Thread.Sleep(50);
        Assert.True(Shown(), toast);
    }

    [Fact]
    public void FirstLaunchAsksForTheAddressAndLaterLaunchesLoadIt()
    {
        // A first launch shows the toolbar, the default address and the address dialog; the second
        // launch over the same folder loads the saved site with no dialog.
        var screen = Launch().Screen();
        Assert.Contains("Caisse.pro v9 [⚙ Address] [🖨 Printer] [⟳]", screen);
        Assert.Contains("| https://pos.example", screen);
        Assert.Contains("dialog: POS address", screen);
        Open(Site);
        screen = Launch().Screen();
        Assert.Contains($"web: {Site}\n| Till", screen);
        Assert.DoesNotContain("dialog:", screen);
    }

    [Fact]
    public void AddressDialogAddsHttpsAndIgnoresAnEmptyEntry()
    {
        var device = Open("");
        Assert.Contains("edit: https://pos.example", device.Handle("tap Address"));
        Assert.DoesNotContain("dialog:", device.Handle("tap Cancel"));
        Assert.Contains("| https://pos.test:8443", Open("pos.test:8443").Screen());
        Assert.Contains("edit: https://pos.test:8443", Launch().Handle("tap Address"));
    }

    [Fact]
    public void ReloadFetchesThePageAgain()
    {
        var device = Open(Site);
        var hits = _hits;
        device.Handle("tap ⟳");
        Assert.Equal(hits + 1, _hits);
    }

    [Fact]
    public void LoadFailureShowsTheReasonAndItsWaysOut()
    {
        // FreePort's closed port makes the connection fail, and the error page is expected to name
        // the reason.
        Assert.Contains("| Couldn't load the POS\n| Connection refused", Open("http://127.0.0.1:" + FreePort()).Screen());
        var device = Open(Site + "/fail");
        Assert.Contains("| Server returned 500", device.Screen());
        Assert.Contains("dialog: POS address", device.Handle("link Set POS address"));
        device.Handle("tap Cancel");
        Assert.Contains($"web: {Site}/fail/POS/Offline", device.Handle("link offline"));
    }

    [Fact]
    public void RetryLoadsTheAddressThatFailed()
    {
        var port = FreePort();
        var device = Open("http://127.0.0.1:" + port);
        // A second server now takes the port that refused the first load, so the Retry link can
        // only show the till if it loads that same address again.
        Serve(port);
        Assert.Contains("| Till", device.Handle("link Retry"));
    }

    [Fact]
    public void LinksActInTheAppLoadInTheWebViewOrGoToAndroid()
    {
        var device = Open(Site);
        // The caisseprint: link is expected to open the address dialog in the app, the tel: link
        // to go to Android as a VIEW intent, which the stub only logs, and /two to load in the
        // WebView.
        Assert.Contains("dialog: POS address", device.Handle("link Settings"));
        device.Handle("tap Cancel");
        device.Handle("link Call");
        Assert.Contains("intent: android.intent.action.VIEW tel:1", device.Log);
        Assert.Contains("| Page /two", device.Handle("link Two"));
    }

    [Fact]
    public void BackGoesThroughTheHistoryThenLeaves()
    {
        // The first device saves the address; the second launch loads it, so the till is the first
        // history entry and a back from /two returns to it.
        Open(Site);
        var device = Launch();
        device.Handle("link Two");
        Assert.Contains("| Till", device.Handle("back"));
        // With no earlier page, back reaches the activity's key handler, which ends the process in
        // the stub.
        device.Handle("back");
        Assert.True(device.Ended);
    }

    [Fact]
    public void ShimIsAnnouncedToThePage()
    {
        Open(Site).Handle("js window.ready");
        Assert.Contains("js: true", Device.Current.Log);
    }

    [Fact]
    public void ChoosingThePrinterSavesTheTappedOne()
    {
        var device = Open("");
        device.Handle("tap Printer");
        // Each pair line takes its last two words as the address and port and the rest as the
        // name; tapping "00:0B" picks the list item containing that address, which the test
        // expects to find saved in caisse.json.
        Assert.Contains("toast: No paired devices. Pair the printer in Android Settings first.", device.Log);
        device.Handle("pair Printer A 00:0A 1");
        device.Handle("pair Printer B 00:0B 2");
        device.Handle("tap Printer");
        device.Handle("tap 00:0B");
        Assert.Contains("toast: Printer set: Printer B", device.Log);
        Assert.Contains("00:0B", File.ReadAllText(_data + "/caisse.json"));
        // "none" makes the stub's BluetoothManager give no adapter.
        device.Handle("bluetooth none");
        device.Handle("tap Printer");
        Assert.Contains("toast: Bluetooth is not available on this device", device.Log);
        // At API 31 the permission prompt is on top, so "Don't allow" answers it and Cancel then
        // closes the address dialog, leaving BLUETOOTH_CONNECT ungranted.
        device = Launch(31);
        device.Handle("tap Don't allow");
        device.Handle("tap Cancel");
        device.Handle("tap Printer");
        Assert.Contains("toast: Bluetooth permission denied — allow it in app settings", device.Log);
    }

    [Fact]
    public void LabelFromThePosSiteReachesThePrinter()
    {
        var printer = Listen();
        var device = Open(Site);
        device.Handle($"pair Label 00:01 {Port(printer)}");
        device.Handle("tap Printer");
        device.Handle("tap Label");
        device.Handle("js AndroidPrinter.printBase64('AAEC/w==')");
        var received = new MemoryStream();
        // CopyTo reads until the app closes its connection, so the assert also needs the socket
        // closed after sending; "AAEC/w==" is the Base64 form of the bytes 0, 1, 2 and 255.
        using (var connection = printer.AcceptTcpClient()) connection.GetStream().CopyTo(received);
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, received.ToArray());
        Print(device, "AA==", "Label sent to printer");
    }

    [Fact]
    public void PrintingIsRefusedWithItsReason()
    {
        var device = Open(Site);
        // "%%" is not Base64, so the app is expected to refuse it before any printer lookup.
        Print(device, "%%", "Invalid label data");
        // A paired but unchosen printer gives the "Choose the printer" toast and opens the
        // chooser; once chosen, its port has no listener, so the connection fails.
        device.Handle($"pair Label 00:01 {FreePort()}");
        Print(device, "AA==", "Choose the printer, then print again");
        Assert.Contains("dialog: Choose label printer", device.Screen());
        device.Handle("tap Label");
        Print(device, "AA==", "Could not reach the printer");
        // "off" keeps the adapter but makes IsEnabled false.
        device.Handle("bluetooth off");
        Print(device, "AA==", "Please turn on Bluetooth");

        var printer = Listen();
        device.Handle("bluetooth on");
        device.Handle($"pair Live 00:02 {Port(printer)}");
        device.Handle("tap Printer");
        device.Handle("tap Live");
        device.Handle($"js location.href = '{Site.Replace("127.0.0.1", "localhost")}'");
        device.Handle("js AndroidPrinter.printBase64('AA==')");
        Thread.Sleep(1000);
        Assert.False(printer.Pending());

        // Denying the API 31 prompt leaves printing to fail on the missing BLUETOOTH_CONNECT
        // permission.
        device = Launch(31);
        device.Handle("tap Don't allow");
        Print(device, "AA==", "Bluetooth permission denied");
    }

    [Fact]
    public void CrashIsShownOnceAndBackLeavesItsScreen()
    {
        // The crash line throws on the UI thread, which ends that process; the next launch is
        // expected to show the exception once, and the launch after it the normal screen.
        Launch().Handle("crash");
        var device = Launch();
        Assert.Contains("The app crashed on the previous launch:\n\nSystem.InvalidOperationException: A fault raised from the shell", device.Screen());
        device.Handle("back");
        Assert.Contains("The app has closed.", device.Log);
        Assert.Contains("[⚙ Address]", Launch().Screen());
    }

    [Fact]
    public void BluetoothPermissionIsAskedFromApi31()
    {
        // The prompt lists both permissions at API 31; Allow writes them to the granted file, so a
        // later API 31 launch over the same folder asks nothing.
        Assert.DoesNotContain("Allow", Launch(30).Screen());
        var device = Launch(31);
        Assert.Contains("BLUETOOTH_CONNECT, android.permission.BLUETOOTH_SCAN?", device.Screen());
        device.Handle("tap Allow");
        Assert.DoesNotContain("Allow", Launch(31).Screen());
    }

    [Fact]
    public void RootIsPaddedForTheSystemBars()
    {
        // The stub's bars are 24 px on top and 48 px at the bottom, and the test expects the root
        // to take exactly that padding on API 29 and on API 30.
        Assert.Contains("padding: 0 24 0 48", Launch(30).Screen());
        Assert.Contains("padding: 0 24 0 48", Launch(29).Screen());
    }
}
