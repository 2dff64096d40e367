// Stand-in for Inventor's application API (Inventor cannot run here): the application, its version, theme and view, and the add-in interface.
using System;

namespace Inventor;

public interface ApplicationAddInServer
{
    void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);

    void Deactivate();

    void ExecuteCommand(int CommandID);

    object Automation { get; }
}

public partial class ApplicationAddInSite
{
    public ApplicationAddInSite(Application application)
    {
        Application = application ?? throw new ArgumentNullException(nameof(application));
    }

    public Application Application { get; }
}

public partial class Application
{
    private bool _screenUpdating = true;

    // The host program makes the application; its main window exists (with a handle) but is not shown yet.
    public Application()
    {
        // The version, theme and colour scheme are fixed here, while Inventor reports those of the
        // running installation and the user's settings.
        SoftwareVersion = new SoftwareVersion(28, "2024 (stand-in)", "Autodesk Inventor (stand-in)");
        ThemeManager = new ThemeManager(new Theme("LightTheme"));
        ActiveColorScheme = new ColorScheme("Light");
        ActiveView = new View(this);
        CommandManager = new CommandManager(this);
        UserInterfaceManager = new UserInterfaceManager(this);
        MainWindow = new MainWindow(this);
        _ = MainWindow.Handle;
    }

    public MainWindow MainWindow { get; }

    public bool Visible
    {
        get => !MainWindow.IsDisposed && MainWindow.Visible;
        set => MainWindow.OnUi(() =>
        {
            if (MainWindow.IsDisposed)
            {
                return;
            }

            if (value)
            {
                MainWindow.Show();
            }
            else
            {
                MainWindow.Hide();
            }
        });
    }

    public SoftwareVersion SoftwareVersion { get; }

    public IntPtr MainFrameHWND => MainWindow.Handle;

    public CommandManager CommandManager { get; }

    public UserInterfaceManager UserInterfaceManager { get; }

    public View ActiveView { get; }

    public ThemeManager ThemeManager { get; }

    public ColorScheme ActiveColorScheme { get; }

    /// <summary>
    /// This stub only stores the flag, while Inventor stops redrawing its screen while it is false.
    /// </summary>
    public bool ScreenUpdating
    {
        get => _screenUpdating;
        set => _screenUpdating = value;
    }

    // Ends the session: the running interaction stops and the main window closes.
    public void Quit()
    {
        MainWindow.OnUi(() =>
        {
            CommandManager.ActiveInteraction?.Stop();
            if (!MainWindow.IsDisposed)
            {
                MainWindow.Close();
            }
        });
    }
}

public partial class SoftwareVersion
{
    internal SoftwareVersion(int major, string displayVersion, string displayName)
    {
        Major = major;
        DisplayVersion = displayVersion;
        DisplayName = displayName;
    }

    public int Major { get; }

    public string DisplayVersion { get; }

    public string DisplayName { get; }
}

public partial class ThemeManager
{
    internal ThemeManager(Theme activeTheme)
    {
        ActiveTheme = activeTheme;
    }

    public Theme ActiveTheme { get; internal set; }
}

public partial class Theme
{
    internal Theme(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public partial class ColorScheme
{
    internal ColorScheme(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

// The graphics view. The stand-in draws no model, so Update has nothing to redraw.
public partial class View
{
    internal View(Application application)
    {
        Application = application;
    }

    internal Application Application { get; }

    public void Update()
    {
    }
}
