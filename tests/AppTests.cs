using System.Net;
using System.Net.Sockets;
using Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the app through the shell's line handler, as a user at the start command does.
public class AppTests
{
    const string PosPage = "<h1>Till</h1><script>document.addEventListener('caisseapp-ready', function () { window.ready = AndroidPrinter.isAvailable(); });</script>"
        + "<a href='/two'>Page two</a> <a href='tel:+331234'>Call</a> <a href='caisseprint://settings'>Settings</a>";
    static readonly string Site = Serve(FreePort());
    static int _hits;
    readonly string _data = Directory.CreateTempSubdirectory().FullName;

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The POS site: its till at /, a second page, a failing page and the offline till.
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
                var body = path == "/" ? PosPage : "<p>Page " + path + "</p>";
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return $"http://127.0.0.1:{port}";
    }

    Device Launch(int api = 30)
    {
        var device = new Device(_data, api);
        device.Launch();
        return device;
    }

    Device Open(string url)
    {
        var device = Launch();
        if (!device.Screen().Contains("dialog: POS address")) device.Handle("tap Address");
        device.Handle("type " + url);
        device.Handle("tap Load");
        return device;
    }

    [Fact]
    public void FirstLaunchAsksForTheAddressAndLaterLaunchesLoadIt()
    {
        var screen = Launch().Screen();
        Assert.Contains("Caisse.pro v9 [⚙ Address] [🖨 Printer] [⟳]", screen);
        Assert.Contains("| https://pos.example", screen);
        Assert.Contains("dialog: POS address", screen);

        Open(Site);
        screen = Launch().Screen();
        Assert.Contains("web: " + Site, screen);
        Assert.DoesNotContain("dialog:", screen);
    }

    [Fact]
    public void AddressDialogAddsHttpsAndIgnoresAnEmptyEntry()
    {
        var device = Launch();
        device.Handle("type");
        Assert.DoesNotContain("dialog:", device.Handle("tap Load"));
        Assert.Contains("edit: https://pos.example", device.Handle("tap Address"));
        Assert.DoesNotContain("dialog:", device.Handle("tap Cancel"));
        device.Handle("tap Address");
        device.Handle("type pos.test:8443");
        Assert.Contains("| https://pos.test:8443", device.Handle("tap Load"));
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
        var refused = "http://127.0.0.1:" + FreePort();
        var screen = Open(refused).Screen();
        Assert.Contains("| Couldn't load the POS", screen);
        Assert.Contains("| Connection refused", screen);

        var device = Open(Site + "/fail");
        Assert.Contains("| Server returned 500", device.Screen());
        Assert.Contains("dialog: POS address", device.Handle("link Set POS address"));
        device.Handle("tap Cancel");
        Assert.Contains($"web: {Site}/fail/POS/Offline", device.Handle("link offline"));
    }

    [Fact]
    public void LinksActInTheAppLoadInTheWebViewOrGoToAndroid()
    {
        var device = Open(Site);
        Assert.Contains("dialog: POS address", device.Handle("link Settings"));
        device.Handle("tap Cancel");
        device.Handle("link Call");
        Assert.Contains("intent: android.intent.action.VIEW tel:+331234", device.Log);
        Assert.Contains("| Page /two", device.Handle("link Page two"));
    }

    [Fact]
    public void BackGoesThroughTheHistoryThenLeaves()
    {
        Open(Site);
        var device = Launch();
        device.Handle("link Page two");
        Assert.Contains("| Till", device.Handle("back"));
        device.Handle("back");
        Assert.True(device.Ended);
    }

    [Fact]
    public void ShimIsAnnouncedToThePage()
    {
        var device = Open(Site);
        device.Handle("js window.ready");
        Assert.Contains("js: true", device.Log);
    }

    [Fact]
    public void CrashIsShownOnceOnTheNextLaunch()
    {
        Launch().Handle("crash");
        var screen = Launch().Screen();
        Assert.Contains("The app crashed on the previous launch:", screen);
        Assert.Contains("A fault raised from the shell", screen);
        Assert.Contains("[⚙ Address]", Launch().Screen());
    }

    [Fact]
    public void BluetoothPermissionIsAskedFromApi31()
    {
        Assert.DoesNotContain("Allow", Launch(30).Screen());
        var device = Launch(31);
        Assert.Contains("android.permission.BLUETOOTH_CONNECT, android.permission.BLUETOOTH_SCAN?", device.Screen());
        device.Handle("tap Allow");
        Assert.DoesNotContain("Allow", Launch(31).Screen());
    }

    [Fact]
    public void RootIsPaddedForTheSystemBars()
    {
        Assert.Contains("padding: 0 24 0 48", Launch(30).Screen());
        Assert.Contains("padding: 0 24 0 48", Launch(29).Screen());
    }
}
