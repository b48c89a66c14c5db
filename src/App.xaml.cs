using System.Windows;

namespace Zentario.Desk;

public partial class App : Application
{
    private DemoWorkspace? _demo;

    /// <summary>
    /// Every start, --e-search included, passes the licence evaluation first. Shutdown stays
    /// explicit until the main window exists, so the dialogs before it cannot end the app.
    /// </summary>
    private void Start(object sender, StartupEventArgs e)
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        DeskLog.Configure(Path.Combine(local, "Zentario", "Logs"));
        DeskAccessState access = LicenseActivation.EvaluateAccess(local);
        if (access.Mode == DeskStartupMode.Exit) { Shutdown(); return; }
        if (access.Mode == DeskStartupMode.ExpiredVaultOnly)
        {
            switch (PromptWindow.ActivateDesk(access.DeviceCode, access.InvalidLicense, access.TryActivate, null, allowCloseWithoutExit: true))
            {
                case DeskStartupMode.Authorized:
                    access = LicenseActivation.EvaluateAccess(local);
                    if (access.Mode == DeskStartupMode.Exit) { Shutdown(); return; }
                    break;
                case DeskStartupMode.Demo:
                    _demo = DemoWorkspace.Create(DeskLanguage.IsEnglish);
                    access = new DeskAccessState(DeskStartupMode.Demo, "", 0, false, false, false, local, new byte[32], new byte[32], new byte[32]);
                    break;
            }
        }
        string[] args = e.Args;
        // The comparison reads the personal index, so it needs the search grant and no demo.
        Window window = args.Contains("--e-search") && _demo is null && access.CanSearchIndex
            ? new ESearchWindow(Path.Combine(IndexLocation.Load(Path.Combine(local, "Zentario", "Desk")).Folder, "index.db"))
            : new MainWindow(args.Contains("--e-compact") ? IndexMode.ECompact : args.Contains("--compact") ? IndexMode.Compact : IndexMode.Original, _demo, access);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_demo is not null)
        {
            // Pooled connections still hold the demo index files open, and Windows refuses to delete open files.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(_demo.Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        base.OnExit(e);
    }
}
