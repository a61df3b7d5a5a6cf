// A stand-in for the Android platform, for running the app here: the device, its UI thread and data folder, and the shell.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android;

public class Device
{
    public static Device Current;
    public readonly string Dir;
    public readonly int Api;
    public readonly List<string> Log = new();
    public bool Ended;
    internal readonly List<AlertDialog> Dialogs = new();
    internal Activity Activity;
    internal string Bluetooth = "on";
    internal readonly List<(string Name, string Address, int Port)> Paired = new();
    readonly Dictionary<string, SharedPreferences> _prefs = new();
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _ui;

    public Device(string dir, int api)
    {
        Dir = dir;
        Api = api;
        Current = this;
        Directory.CreateDirectory(dir);
        _ui = new Thread(() => { foreach (var a in _queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        _ui.Start();
    }

    public static void Main()
    {
        var device = new Device(Environment.GetEnvironmentVariable("DEVICE_DATA") ?? "device-data",
            int.Parse(Environment.GetEnvironmentVariable("ANDROID_API") ?? "34"));
        device.Launch();
        Console.WriteLine(device.Screen());
        for (string line; !device.Ended && (line = Console.ReadLine()) != null && line != "quit";)
            Console.WriteLine(device.Handle(line));
    }

    // Android starts the process with the [Application] class, then the main launcher activity.
    public void Launch() => Run(() =>
    {
        AndroidEnvironment.Reset();
        var types = typeof(Device).Assembly.GetTypes();
        var app = (Application)Activator.CreateInstance(types.Single(t => t.IsDefined(typeof(ApplicationAttribute))), IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
        app.OnCreate();
        Activity = (Activity)Activator.CreateInstance(types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
        Activity.Create();
    });

    // The shell: one line, then the screen.
    public string Handle(string line)
    {
        var command = line.Split(' ')[0];
        var arg = line.Length > command.Length ? line[(command.Length + 1)..] : "";
        switch (command)
        {
            case "tap": Run(() => Tap(arg)); break;
            case "type": Run(() => { if (Dialogs.LastOrDefault()?.View is EditText edit) edit.Text = arg; }); break;
            case "back": Run(Back); break;
            case "js": Run(() => Print("js: " + Web?.Run(arg))); break;
            case "link": Run(() => Web?.TapLink(arg)); break;
            case "bluetooth": Bluetooth = arg; break;
            case "pair": var words = arg.Split(' '); Paired.Add((string.Join(' ', words[..^2]), words[^2], int.Parse(words[^1]))); break;
            case "crash": Run(() => throw new InvalidOperationException("A fault raised from the shell")); break;
            default: Print("Unknown line: " + line); break;
        }
        return Screen();
    }

    // Read on the UI thread, which is the one that changes it; an ended process shows nothing.
    public string Screen()
    {
        var sb = new StringBuilder();
        Run(() =>
        {
            if (Activity?.ContentView is { } root)
            {
                root.Render(sb);
                sb.AppendLine($"padding: {root.Padding.Left} {root.Padding.Top} {root.Padding.Right} {root.Padding.Bottom}");
            }
            foreach (var dialog in Dialogs) dialog.Render(sb);
        });
        return sb.ToString();
    }

    WebView Web => Activity?.ContentView?.Tree().OfType<WebView>().FirstOrDefault();

    void Tap(string text)
    {
        if (Dialogs.Count > 0) { Dialogs[^1].Tap(text); return; }
        var view = Activity?.ContentView?.Tree().OfType<TextView>().FirstOrDefault(v => v.Clickable && v.Text.Contains(text));
        if (view == null) Print("Nothing to tap: " + text); else view.PerformClick();
    }

    void Back()
    {
        if (Dialogs.Count > 0) Dialogs.RemoveAt(Dialogs.Count - 1);
        else Activity?.OnKeyDown(Keycode.Back, new KeyEvent());
    }

    public void Print(string text)
    {
        lock (Log) Log.Add(text);
        Console.WriteLine(text);
    }

    internal void End(string why)
    {
        Ended = true;
        Print(why);
    }

    // An exception that escapes the app's code on the UI thread ends the process.
    void Guard(Action a)
    {
        if (Ended) return;
        try { a(); }
        catch (Exception e) { AndroidEnvironment.Raise(e); End("The app crashed and its process ended: " + e.Message); }
    }

    internal void Post(Action a) => _queue.Add(() => Guard(a));
    internal void RunOnUiThread(Action a) { if (Thread.CurrentThread == _ui) a(); else Post(a); }

    // Runs on the UI thread and waits for it and for what it posted meanwhile.
    void Run(Action a)
    {
        using var done = new ManualResetEventSlim();
        _queue.Add(() => { Guard(a); _queue.Add(done.Set); });
        done.Wait();
    }

    internal SharedPreferences Prefs(string name)
    {
        lock (_prefs) return _prefs.TryGetValue(name, out var p) ? p : _prefs[name] = new(Path.Combine(Dir, name + ".json"));
    }

    string GrantedFile => Path.Combine(Dir, "granted");
    internal bool Granted(string permission) => File.Exists(GrantedFile) && File.ReadAllLines(GrantedFile).Contains(permission);
    // From API 31, reading paired devices and connecting to one throw without this runtime permission.
    internal Device NeedConnect() => Api < 31 || Granted("android.permission.BLUETOOTH_CONNECT") ? this
        : throw new Java.Lang.SecurityException("Need android.permission.BLUETOOTH_CONNECT permission");
    internal void Grant(string[] permissions) => File.AppendAllLines(GrantedFile, permissions);
}
