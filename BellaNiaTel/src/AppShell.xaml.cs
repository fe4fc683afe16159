namespace BellaNiaTel;

// This class is a SHELL, that means, it is what surrounds this app's UX.
// It is this structure that allows the UX elements to show up:
// - The Menu Bar (with callbacks for the commands)
// - The Set of Tabs below that, with the Header above that (titling for those tabs)
// This also the place where the ROUTES are defined for the app pages.
// The reason we need to register pages here is that the app design uses
// lazy instantiation of pages.  This is late binding of class defintion
// for the pages so load time doesn't pay for building things not yet used.
// This shell is the thing that builds them as they are needed - at runtime.

// Routes, need to be created and initilized in order to have Pages available for shell content.

public partial class AppShell : Shell
{
    /// <summary>
    /// The view model arrives by constructor injection and is shared with the XAML; the menu bars
    /// reach it through TopShell's BindingContext, so their commands and enable state follow
    /// whatever is set here.
    /// </summary>
    public AppShell(MainViewModel vm) // Constructor 
    {
        InitializeComponent();  // Load from the XAML

        // Set after InitializeComponent so the bindings created by the XAML pick up this context.
        BindingContext = vm;      // All Bindings connect to this view model

        // Register routes

        Routing.RegisterRoute(nameof(ConfigPage), typeof(ConfigPage));
        // Each route name is the page's class name, so navigation calls must use nameof of the
        // same page; registering the same name twice throws.
        Routing.RegisterRoute(nameof(DataViews), typeof(DataViews));
        Routing.RegisterRoute(nameof(DemoPage), typeof(DemoPage));
        Routing.RegisterRoute(nameof(TopLevelPage), typeof(TopLevelPage));
        Routing.RegisterRoute(nameof(ConnectDlg), typeof(ConnectDlg));
        Routing.RegisterRoute(nameof(AllParams), typeof(AllParams));
        Routing.RegisterRoute(nameof(ModbusRegsPage), typeof(ModbusRegsPage));
        Routing.RegisterRoute(nameof(TableDemoPage), typeof(TableDemoPage));
        Routing.RegisterRoute(nameof(TableGraphDemoPage), typeof(TableGraphDemoPage));
        Routing.RegisterRoute(nameof(BootloadPg), typeof(BootloadPg));
        Routing.RegisterRoute(nameof(ReadWriteDemoPg), typeof(ReadWriteDemoPg));
    }
}
