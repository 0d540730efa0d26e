/*
 * The WPF application: owns every subsystem and the bridge the views talk to. OnStartup resolves
 * the root (migrating a legacy one), lays out the folders, puts the shipped catalog in place, loads
 * the settings, creates and joins the subsystems, adds the tray icon, then shows the first-run
 * wizard or the main window and starts the services set to auto-start. Shutdown is explicit: closing
 * the main window hides it to the tray while general.minimizeToTray is on, and only QuitForReal
 * stops the services and ends the process.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using LaraFree.Core;
using LaraFree.Views;

namespace LaraFree;

public partial class App : Application
{
    public SettingsManager Settings { get; private set; } = null!;
    public BinaryRegistry Registry { get; private set; } = null!;
    public PackageDownloader Downloader { get; private set; } = null!;
    public PackageInstaller Packages { get; private set; } = null!;
    public ConfigManager Config { get; private set; } = null!;
    public ServiceController Services { get; private set; } = null!;
    public VHostManager VHosts { get; private set; } = null!;
    public SslManager Ssl { get; private set; } = null!;
    public AppInstaller Installer { get; private set; } = null!;
    public LarafreeBridge Bridge { get; private set; } = null!;

    /// <summary>
    /// Set by QuitForReal, so the window closing handlers let the windows close instead of hiding
    /// them or asking.
    /// </summary>
    public bool IsQuitting { get; private set; }

    private System.Windows.Forms.NotifyIcon? _tray;
    private MainWindow? _mainWindow;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 1. The root, a move out of the legacy root, and the folder layout.
        LfPaths.Init(e);
        LegacyRootMigrator.MigrateIfNeeded(LfPaths.Root, out string? migrationReport);
        LfPaths.EnsureAll();

        // 2. The shipped catalog beside the executable seeds the root's copy once.
        var shippedConf = Path.Combine(AppContext.BaseDirectory, "packages.conf");
        if (!File.Exists(LfPaths.PackagesConf) && File.Exists(shippedConf))
            File.Copy(shippedConf, LfPaths.PackagesConf);

        // 3. Settings; a custom www folder replaces <root>\www.
        Settings = new SettingsManager();
        var wwwDir = Settings.Get<string>("general", "wwwDir", "");
        if (!string.IsNullOrWhiteSpace(wwwDir))
        {
            LfPaths.Www = wwwDir;
            Directory.CreateDirectory(wwwDir);
        }

        // 4. Dead pins repaired and newly shipped pins added to the root's catalog.
        PackageCatalog.EnsureCatalogCurrent(Settings);

        // 5. The subsystems, each given the ones it depends on; the bridge comes last because its
        // constructor subscribes to Services, VHosts and Settings.
        Registry = new BinaryRegistry();
        Downloader = new PackageDownloader();
        Packages = new PackageInstaller(Downloader, Registry);
        Config = new ConfigManager(Registry, Settings);
        Services = new ServiceController(Registry, Settings, Config);
        Ssl = new SslManager(Registry);
        var hosts = new HostsFileService();
        VHosts = new VHostManager(Config, Ssl, hosts, Settings);
        Installer = new AppInstaller(Registry, VHosts);
        Bridge = new LarafreeBridge(this);
        Config.RegenerateAll();
        VHosts.StartWatching();

        // 6. The tray icon: open shows the main window, quit ends the app.
        CreateTrayIcon();

        // 7. The first-run wizard until setup is complete, else the main window.
        if (!File.Exists(LfPaths.SetupComplete))
        {
            var wizard = new FirstRunWizard();
            if (!string.IsNullOrEmpty(migrationReport)) wizard.AddStartupNote(migrationReport);
            if (LfPaths.FallbackUsed)
                wizard.AddStartupNote("C:\\Larafree could not be created, so LaraFree is using " + LfPaths.Root + " instead.");
            wizard.Show();
        }
        else
        {
            ShowMainWindow();
        }

        // 8. Auto-start; MySQL and MariaDB share a port, so only the active one starts.
        if (Settings.Get<bool>("apache", "autoStart", false))
            await Services.StartAsync("apache");
        if (Settings.Get<bool>("mysql", "autoStart", false))
            await Services.StartAsync(Registry.GetActive("mysql") != null ? "mysql" : "mariadb");
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open LaraFree", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Quit", null, (_, _) => QuitForReal());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "LaraFree",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowMainWindow();
    }

    /// <summary>
    /// Creates the main window on first use and brings it to the front. It is made the
    /// Application's MainWindow explicitly: the wizard, if shown first, would otherwise hold that
    /// place, and the pages find MainViewModel through it.
    /// </summary>
    public void ShowMainWindow()
    {
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow();
            _mainWindow.Closing += MainWindow_Closing;
            MainWindow = _mainWindow;
        }
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (IsQuitting) return;
        // The window is kept either way: hidden to the tray, or closed by QuitForReal's Shutdown.
        e.Cancel = true;
        if (Settings.Get<bool>("general", "minimizeToTray", true))
            _mainWindow?.Hide();
        else
            QuitForReal();
    }

    public async void QuitForReal()
    {
        IsQuitting = true;
        await Services.StopAllAsync();
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        Shutdown();
    }
}
