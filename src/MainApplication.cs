/*
 * Hooks three unhandled-error events when the process starts and writes each error's text to the
 * "caisse" preferences under last_crash, where MainActivity.OnCreate shows it and then clears it
 * on the next launch.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using System;
using System.Threading.Tasks;

namespace CaissePrinter;

// Records the real error text on a crash so the next launch can show it on-screen.
[Application]
public class MainApplication : Application
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

    public override void OnCreate()
    {
        base.OnCreate();
        AndroidEnvironment.UnhandledExceptionRaiser += (_, e) => Save(e.Exception?.ToString());
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Save((e.ExceptionObject as Exception)?.ToString());
        TaskScheduler.UnobservedTaskException += (_, e) => Save(e.Exception?.ToString());
    }

    void Save(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Commit writes synchronously, so the text is stored before the process ends; a later
        // error overwrites an earlier one.
        try { GetSharedPreferences("caisse", FileCreationMode.Private).Edit().PutString("last_crash", text).Commit(); } catch { }
    }
}
