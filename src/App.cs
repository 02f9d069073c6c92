using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using ObdeTec.Core;
using ObdeTec.Server;
using ObdeTec.Views;

namespace ObdeTec;

public partial class App
{
    // Session-wide lock. It keeps OUR instance alive (GC cannot free it while this
    // is referenced) and leaves it named so we can wait out a previous run that is
    // shutting down.
    private static System.Threading.Mutex _instance;
    // A file in the temp folder, named after the lock, that holds the id of the process holding
    // it, so a second launch deals only with the instance of its own data folder.
    private static string _instanceFile;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnError;

        // Dates, times and numbers across the app follow the French convention
        // regardless of the computer's Windows region.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("fr-FR")));
        FrameworkContentElement.LanguageProperty.OverrideMetadata(
            typeof(TextElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("fr-FR")));

        Theme.Apply(false);

        // DatePicker watermark localization (WPF hard-codes English "Select a date")
        EventManager.RegisterClassHandler(typeof(DatePicker), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(LocalizeDatePicker));

        // A single running POS. A second launch activates the one that is already
        // open and then ends.
        if (!SingleInstance())
        {
            Shutdown();
            return;
        }
        try { System.IO.File.WriteAllText(_instanceFile, Environment.ProcessId.ToString()); } catch { }

        // An EXE that fails the genuineness check will not start.
        if (!License.ExeIsGenuine())
        {
            MessageBox.Show(
                "Cette copie de OBDETEC n'est pas authentique ou a été modifiée. " +
                "Installez OBDETEC avec le setup officiel.\n\n" +
                "هاد النسخة ديال OBDETEC ماشي الأصلية ولا تبدلات. " +
                "ثبت OBDETEC بالسيتاب الرسمي.",
                "OBDETEC", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // ---- Database (local file, or the server's copy in network mode) ----
        ShutdownMode = ShutdownMode.OnExplicitShutdown;   // the splash, wizard and licence windows close before the login opens
        var splash = SplashWindow.Start();
        try
        {
            Db.Init();
            if (Db.IsRemote) Network.TakeLook();
            else Network.PublishLook();       // the server is the look-keeper
            L.SetLanguage(Settings.Get("Language", "fr")); // before any window is created
            Theme.Apply(Theme.IsLight);
            AutoBackup();
            try { DocumentService.FixCreditRefunds(); } catch { }
        }
        catch (Exception ex) when (Network.IsClient)
        {
            splash.Close();                                 // no stray boot window behind the card
            L.SetLanguage(Network.TryGet("Language", out var nl) ? nl : "fr");
            new NetworkWindow(L.T("Network.CannotReach") + "\n" + ex.Message.Split('\n')[0]).ShowDialog();
            Shutdown();
            return;
        }
        catch (Exception ex)
        {
            splash.Close();
            MessageBox.Show("Database error:\n" + ex.Message, "OBDETEC", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        splash.Finish();

        // ---- First launch: setup wizard ----
        if (Db.Scalar<long>("select count(*) from User") == 0)
        {
            bool done;
            OnboardingWindow wizard;
            do
            {
                wizard = new OnboardingWindow();
                done = wizard.ShowDialog() == true;
            } while (wizard.Relaunch);   // the wizard asked to be shown again
            if (!done) { Shutdown(); return; }
        }

        // ---- Licence. Blocks the app when it is not usable ----
        License.RefreshInternetTime();
        if (!EnsureLicense(blocking: true)) { Shutdown(); return; }

        if (MobileServer.Enabled) MobileServer.Start();

        ShowLogin();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>
    /// One running POS per session. TODOS_DATA gets its own lock, so instances
    /// pointed at different data folders don't collide.
    /// </summary>
    private static bool SingleInstance()
    {
        string data = (Environment.GetEnvironmentVariable("TODOS_DATA") ?? "default").ToUpperInvariant();
        string name = @"Local\ObdeTec-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(data))).Substring(0, 16);
        _instanceFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name[6..] + ".pid");
        _instance = new System.Threading.Mutex(true, name, out bool first);
        if (first) return true;

        var me = System.Diagnostics.Process.GetCurrentProcess();
        string holder = System.IO.File.Exists(_instanceFile) ? System.IO.File.ReadAllText(_instanceFile) : "";
        var others = System.Diagnostics.Process.GetProcessesByName("ObdeTec")
                        .Where(p => p.Id != me.Id && p.Id.ToString() == holder).ToList();

        // A running one: bring it forward and let this copy go.
        bool alive = false;
        foreach (var p in others.Where(p => p.MainWindowHandle != IntPtr.Zero))
        {
            ShowWindow(p.MainWindowHandle, 9);   // SW_RESTORE
            SetForegroundWindow(p.MainWindowHandle);
            alive = true;
        }
        if (alive) return false;

        // The one holding the lock has no window but its process is left behind
        // (an abrupt stop). Clear it out and take over.
        foreach (var p in others) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
        try { return _instance.WaitOne(5000); }
        catch (System.Threading.AbandonedMutexException) { return true; }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    // ---------- Licence ----------

    /// <summary>
    /// Make sure the app may keep running: either the licence is already valid, or
    /// it shows the licence window and the user lets us try again.
    /// </summary>
    public static bool EnsureLicense(bool blocking)
    {
        var info = License.Check();
        if (License.IsUsable(info)) return true;

        var w = new LicenseWindow(info, blocking);
        return w.ShowDialog() == true && License.IsUsable(License.Check());
    }

    private static void LocalizeDatePicker(object sender, RoutedEventArgs e)
    {
        if (sender is not DatePicker dp) return;
        dp.ApplyTemplate();
        if (dp.Template?.FindName("PART_TextBox", dp) is not DatePickerTextBox tb) return;
        tb.ApplyTemplate();
        if (tb.Template?.FindName("PART_Watermark", tb) is System.Windows.Controls.ContentControl wm)
            wm.Content = L.T("Common.ChooseDate");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { MobileServer.Stop(); } catch { }
        base.OnExit(e);
        Environment.Exit(e.ApplicationExitCode);
    }

    public static void ShowLogin()
    {
        Session.User = null;
        var w = new LoginWindow();
        Current.MainWindow = w;
        w.Show();
    }

    /// <summary>
    /// Restart the program (after switching between standard and network mode).
    /// </summary>
    public static void Restart()
    {
        var exe = Environment.ProcessPath;
        // The lock is let go first, so the new process doesn't take this closing one for a
        // running copy and end itself.
        _instance.ReleaseMutex(); _instance.Dispose();
        if (exe != null) System.Diagnostics.Process.Start(exe);
        Current.Shutdown();
    }

    /// <summary>Daily backup + keep only the latest N.</summary>
    private static void AutoBackup()
    {
        if (Db.IsRemote || !Settings.GetBool("Backup.Auto", true)) return;
        string folder = Settings.Get("Backup.Folder", System.IO.Path.Combine(Db.DataFolder, "Backups"));
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            string file = System.IO.Path.Combine(folder, $"todos-{DateTime.Now:yyyyMMdd}.db");
            if (!System.IO.File.Exists(file)) Db.Backup(file);

            foreach (var old in new System.IO.DirectoryInfo(folder).GetFiles("todos-*.db")
                                    .OrderByDescending(f => f.Name).Skip(Settings.GetInt("Backup.Keep", 14)))
                old.Delete();
        }
        catch { }
    }

    private void OnError(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(Db.DataFolder ?? System.IO.Path.GetTempPath(), "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n");
        }
        catch { }
        Ui.Error(e.Exception.Message);
        e.Handled = true;
    }
}
