// A stand-in for the Android platform, for running the app here: application, activity, dialogs, context and Java types.
using System.Text;
using System.Text.Json;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public sealed class ApplicationAttribute : Attribute { }

    public sealed class ActivityAttribute : Attribute
    {
        public string Label;
        public bool MainLauncher;
        public ConfigChanges ConfigurationChanges;
    }

    public class Application : Context
    {
        public Application(IntPtr handle, JniHandleOwnership ownership) { }
        public virtual void OnCreate() { }
    }

    public class ActionBar
    {
        /// <summary>
        /// Does nothing here; on Android it hides the activity's action bar.
        /// </summary>
        public void Hide() { }
    }

    public class Activity : Context
    {
        internal View ContentView;
        public ActionBar ActionBar { get; } = new();
        internal void Create() => OnCreate(null);
        protected virtual void OnCreate(Bundle savedInstanceState) { }

        // The device's status bar is 24 px high and its navigation bar 48 px.
        public void SetContentView(View view)
        {
            ContentView = view;
            view.ApplyWindowInsets(new WindowInsets(new Graphics.Insets { Top = 24, Bottom = 48 }));
        }

        public void RunOnUiThread(Action action) => Device.RunOnUiThread(action);

        // Android's prompt comes on top once the activity has started.
        public void RequestPermissions(string[] permissions, int requestCode) => Device.Post(() =>
            new AlertDialog.Builder(this).SetTitle("Allow the app to use " + string.Join(", ", permissions) + "?")
                .SetPositiveButton("Allow", (s, e) => Device.Grant(permissions)).SetNegativeButton("Don't allow", null).Show());

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back) Device.End("The app has closed.");
            return keyCode == Keycode.Back;
        }
    }

    public class AlertDialog
    {
        readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> OnClick)> _choices = new();
        Device _device;
        string _title, _message;
        internal View View;

        public class Builder
        {
            readonly AlertDialog _dialog = new();
            public Builder(Context context) { _dialog._device = context.Device; }
            public Builder SetTitle(string title) { _dialog._title = title; return this; }
            public Builder SetMessage(string message) { _dialog._message = message; return this; }
            public Builder SetView(View view) { _dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> onClick) => Add(text, -1, onClick);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> onClick) => Add(text, -2, onClick);

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> onClick)
            {
                for (var i = 0; i < items.Length; i++) Add(items[i], i, onClick);
                return this;
            }

            Builder Add(string text, int which, EventHandler<DialogClickEventArgs> onClick)
            {
                _dialog._choices.Add((text, which, onClick));
                return this;
            }

            public void Show() => _dialog._device.Dialogs.Add(_dialog);
        }

        internal void Tap(string text)
        {
            var choice = _choices.FirstOrDefault(c => c.Text.Contains(text));
            if (choice.Text == null) { _device.Print("Nothing to tap: " + text); return; }
            _device.Dialogs.Remove(this);
            choice.OnClick?.Invoke(this, new DialogClickEventArgs { Which = choice.Which });
        }

        internal void Render(StringBuilder sb)
        {
            sb.AppendLine("dialog: " + _title + "\n" + _message);
            if (View is Widget.EditText edit) sb.AppendLine("edit: " + edit.Text);
            foreach (var c in _choices) sb.AppendLine("[" + c.Text.Replace('\n', ' ') + "]");
        }
    }
}

namespace Android.Content
{
    public enum FileCreationMode { Private }

    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        internal readonly Device Device = Device.Current;
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Device.Prefs(name);
        /// <summary>
        /// Only the Bluetooth service exists here; any other name gives null, where Android returns
        /// the matching system service.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == BluetoothService ? new BluetoothManager(Device) : null;
        public Permission CheckSelfPermission(string permission) => Device.Granted(permission) ? Permission.Granted : Permission.Denied;
        // No other app is installed on the device.
        public void StartActivity(Intent intent) => Device.Print($"intent: {intent.Action} {intent.Data}");
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        SharedPreferencesEditor Edit();
    }

    // One file per name in the device's data folder.
    class SharedPreferences(string file) : ISharedPreferences
    {
        internal Dictionary<string, string> Map = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new();
        public string GetString(string key, string defValue) => Map.GetValueOrDefault(key, defValue);
        public SharedPreferencesEditor Edit() => new(this);

        internal void Save(Dictionary<string, string> map)
        {
            File.WriteAllText(file, JsonSerializer.Serialize(map));
            Map = map;
        }
    }

    public class SharedPreferencesEditor
    {
        readonly SharedPreferences _prefs;
        readonly Dictionary<string, string> _map;
        internal SharedPreferencesEditor(SharedPreferences prefs) { _prefs = prefs; _map = new(prefs.Map); }
        public SharedPreferencesEditor PutString(string key, string value) { _map[key] = value; return this; }
        public SharedPreferencesEditor Remove(string key) { _map.Remove(key); return this; }
        /// <summary>
        /// Writes the file before returning here, where Android's Apply writes to disk in the
        /// background.
        /// </summary>
        public void Apply() => _prefs.Save(_map);
        /// <summary>
        /// Always returns true here; Android's Commit returns false when the write fails.
        /// </summary>
        public bool Commit() { Apply(); return true; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public int Which { get; init; }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public Intent(string action, Net.Uri data) { Action = action; Data = data; }
        public string Action { get; }
        public Net.Uri Data { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { KeyboardHidden = 32, Orientation = 128, ScreenSize = 1024 }
    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.OS
{
    public class Bundle { }
    public enum BuildVersionCodes { }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Device.Current.Api;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public Exception Exception { get; init; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
        internal static void Raise(Exception e) => UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs { Exception = e });
        // A new process starts with no handlers.
        internal static void Reset() => UnhandledExceptionRaiser = null;
    }
}

namespace Android.Net
{
    public class Uri
    {
        string _text;
        public static Uri Parse(string text) => new() { _text = text };
        public override string ToString() => _text;
    }
}

namespace Java.Lang
{
    public class Object { }

    public class String : Object
    {
        internal string Text;
        public override string ToString() => Text;
    }

    public class SecurityException(string message) : Exception(message) { }
}

namespace Java.IO
{
    public class IOException(string message) : Exception(message) { }
}

namespace Java.Util
{
    public class UUID
    {
        /// <summary>
        /// The text is ignored and not checked here, unlike Java's UUID.fromString, which parses it
        /// and throws IllegalArgumentException on a malformed string.
        /// </summary>
        public static UUID FromString(string text) => new();
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}
