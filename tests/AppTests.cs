using Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the app through the shell's line handler, as a user at the start command does.
public class AppTests
{
    readonly string _data = Directory.CreateTempSubdirectory().FullName;

    Device Launch(int api = 30)
    {
        var device = new Device(_data, api);
        device.Launch();
        return device;
    }

    [Fact]
    public void FirstLaunchAsksForTheAddressAndLaterLaunchesLoadIt()
    {
        var screen = Launch().Screen();
        Assert.Contains("Caisse.pro v9 [⚙ Address] [🖨 Printer] [⟳]", screen);
        Assert.Contains("web: https://pos.example", screen);
        Assert.Contains("dialog: POS address", screen);

        var device = Launch();
        device.Handle("type http://pos.test");
        device.Handle("tap Load");
        screen = Launch().Screen();
        Assert.Contains("web: http://pos.test", screen);
        Assert.DoesNotContain("dialog:", screen);
    }

    [Fact]
    public void AddressDialogAddsHttpsAndIgnoresAnEmptyEntry()
    {
        var device = Launch();
        device.Handle("type");
        Assert.DoesNotContain("dialog:", device.Handle("tap Load"));
        Assert.Contains("edit: https://pos.example", device.Handle("tap Address"));
        device.Handle("type pos.test:8443");
        Assert.Contains("web: https://pos.test:8443", device.Handle("tap Load"));
        Assert.Contains("edit: https://pos.test:8443", Launch().Handle("tap Address"));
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
