using BelreTia.Client;
using BelreTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace BelreTia.App;

/// The application Program starts. There is no XAML, so nothing generates the app's XAML
/// metadata: it hands on the controls' own, and merges their resources, or the controls would
/// have no templates.
internal sealed class App : Application, IXamlMetadataProvider
{
    readonly XamlControlsXamlMetaDataProvider _controls = new();
    AppController? _controller;
    MainWindow? _window;
    Tray? _tray;

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Merged before any window is built, so the controls created below already find their
        // templates.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // An unset or empty variable leaves SignIn.ApiBase at its own value.
        if (Environment.GetEnvironmentVariable("BELRETIA_API_BASE") is { Length: > 0 } api) SignIn.ApiBase = api;

        // The browser's return from sign-in comes back as a belretia:// link.
        try
        {
            ActivationRegistrationManager.RegisterForProtocolActivation(SignIn.CallbackScheme,
                System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"), S.Get("AppName"), Environment.ProcessPath);
        }
        catch (Exception e) { Program.LogCrash("scheme", e); }

        // Built in this order because each takes the one made before it: the window needs the
        // controller, and the tray needs both.
        _controller = new AppController(new NamedPipeChannel());
        _window = new MainWindow(_controller);
        _tray = new Tray(_controller, _window);
        _window.Reveal();
    }

    /// A link handed over by a second copy (Program redirects it here) finishes the sign-in.
    public async Task HandleActivationAsync(AppActivationArguments args)
    {
        // Any other kind of activation, or one arriving before OnLaunched has made the controller,
        // only brings the window forward.
        if (args.Kind == ExtendedActivationKind.Protocol && args.Data is IProtocolActivatedEventArgs link && _controller is not null)
            await _controller.HandleCallbackAsync(link.Uri.AbsoluteUri);
        _window?.Reveal();
    }

    public void Quit()
    {
        _window?.CloseForReal();
        _tray?.Dispose();
        Exit();
    }

    public IXamlType GetXamlType(Type type) => _controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
}
