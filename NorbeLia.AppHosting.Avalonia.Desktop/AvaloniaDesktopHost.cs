/*
 * Runs the Avalonia app for the desktop window. Run starts the app; once it is up it loads the
 * theme and words, makes the UI class's main window, places it with AvaloniaWindowFit, adds the
 * taskbar badge and, when asked and a tray is there (now or later), the tray icon, then follows the
 * app's state. Closing the window hides it while the tray is there, or while connected when asked
 * to keep running; otherwise it ends the app. ImportAccessKey and QuickLaunch asked before the app
 * is up are done, in that order, once it is. RunMessage shows one message window instead.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api;
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

public static class AvaloniaDesktopHost
{
    private static readonly TimeSpan StateInterval = TimeSpan.FromSeconds(1);
    private static readonly Lock Lock = new();
    private static readonly CancellationTokenSource Cancellation = new();
    private static IClassicDesktopStyleApplicationLifetime? _lifetime;
    private static NorbeLiaApi? _api; // set once the app is up
    private static AvaloniaAppStateFollower? _stateFollower;
    private static Window? _mainWindow;
    private static string? _pendingAccessKey;
    private static bool _isQuickLaunchPending;
    private static readonly SemaphoreSlim PendingTurn = new(1, 1);
    private static Guid? _addedProfileId; // the profile of a key added since the last quick launch
    private static bool _isShuttingDown;
    private static bool _isKeptWhileConnected;

    public static void Run<TUi>(
        string[] args,
        NorbeLiaApi api,
        IAssetProvider uiAssetProvider,
        bool useTray,
        bool keepRunningWhileConnected,
        IDesktopShell? shell,
        bool startHidden,
        CancellationToken cancellationToken)
        where TUi : NorbeLiaAvaloniaAppBase, IAvaloniaUi, new()
    {
        var disposables = new List<IDisposable>();
        Start<TUi>(args, app => _ = StartMain(app, api, uiAssetProvider, useTray, keepRunningWhileConnected,
            shell, startHidden, disposables));

        foreach (var disposable in disposables)
            disposable.Dispose();
    }

    public static void RunMessage<TUi>(DesktopUiMessageParams messageParams, CancellationToken cancellationToken)
        where TUi : NorbeLiaAvaloniaAppBase, IAvaloniaUi, new()
    {
        Start<TUi>([], app => _ = StartMessage(app, messageParams));
    }

    private static void Start<TUi>(string[] args, Action<TUi> started)
        where TUi : NorbeLiaAvaloniaAppBase, new()
    {
        AppBuilder.Configure<TUi>()
            .UsePlatformDetect()
            .AfterSetup(builder =>
            {
                _lifetime = builder.Instance?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                // the rest runs once the app's loop is going
                Dispatcher.UIThread.Post(() =>
                {
                    if (_isShuttingDown)
                        _lifetime?.Shutdown();
                    else
                        started((TUi)builder.Instance!);
                });
            })
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    private static async Task StartMain<TUi>(TUi app, NorbeLiaApi api, IAssetProvider uiAssetProvider,
        bool useTray, bool keepRunningWhileConnected, IDesktopShell? shell, bool startHidden,
        List<IDisposable> disposables)
        where TUi : NorbeLiaAvaloniaAppBase, IAvaloniaUi
    {
        // no Vhc here: everything after each await runs on the UI thread
        try
        {
            var cancellationToken = Cancellation.Token;
            await app.LoadThemeAsync(uiAssetProvider, cancellationToken);
            var info = await api.App.GetInfo(cancellationToken);
            var state = await api.App.GetState(cancellationToken);
            var strings = new DesktopStrings(uiAssetProvider);
            await strings.SetCultureAsync(new CultureInfo(state.CurrentUiCultureInfo.Code), cancellationToken);

            var stateFollower = new AvaloniaAppStateFollower(api.App, StateInterval);
            disposables.Add(stateFollower);
            var window = app.CreateMainWindow(api, info, stateFollower, strings, shell);
            window.Title = info.Descriptor.AppName;
            AvaloniaWindowFit.Apply(window, app);

            var badge = AvaloniaTaskbarBadge.Create(window, stateFollower, strings, shell);
            if (badge != null)
                disposables.Add(badge);

            AvaloniaDesktopTray? tray = null;
            var trayArea = await AvaloniaTrayArea.Watch();
            disposables.Add(trayArea);

            window.Closing += (_, e) =>
            {
                if (_isShuttingDown)
                    return;

                if (tray != null || keepRunningWhileConnected && stateFollower.State is { IsIdle: false })
                {
                    e.Cancel = true;
                    _isKeptWhileConnected = tray == null;
                    window.Hide();
                    return;
                }

                Shutdown();
            };

            stateFollower.StateRead += (_, x) =>
            {
                // the words follow the app's language
                if (x.CurrentUiCultureInfo.Code != state.CurrentUiCultureInfo.Code)
                {
                    state = x;
                    _ = strings.SetCultureAsync(new CultureInfo(x.CurrentUiCultureInfo.Code), cancellationToken);
                }

                // hidden only to keep the connection: once it ends, so does the app
                if (_isKeptWhileConnected && x.IsIdle)
                    Shutdown();
            };

            _mainWindow = window;
            if (!startHidden)
                window.Show();
            stateFollower.Start();

            lock (Lock)
            {
                _stateFollower = stateFollower;
                _api = api;
            }

            _ = RunPending();

            // a tray that shows up later still gets the icon
            if (useTray && await trayArea.WaitShownAsync(cancellationToken))
            {
                tray = new AvaloniaDesktopTray(app, api, stateFollower, info.Descriptor.AppName, strings,
                    ShowMainWindow, Shutdown);
                disposables.Add(tray);
            }
        }
        catch (Exception ex) when (!Cancellation.IsCancellationRequested)
        {
            VhLogger.Instance.LogError(ex, "Could not start the window.");
            Shutdown();
        }
    }

    private static async Task StartMessage(NorbeLiaAvaloniaAppBase app, DesktopUiMessageParams messageParams)
    {
        try
        {
            await app.LoadThemeAsync(messageParams.UiAssetProvider, Cancellation.Token);
            var strings = new DesktopStrings(messageParams.UiAssetProvider);
            await strings.SetCultureAsync(CultureInfo.CurrentUICulture, Cancellation.Token);

            var text = messageParams.Kind == DesktopUiMessageKind.AdministratorsOnly
                ? $"{strings.AdministratorsOnly}\n{messageParams.Text}"
                : messageParams.Text;
            var window = new AvaloniaMessageWindow(messageParams.AppName, text, strings.Close, strings.IsRightToLeft);
            window.Closed += (_, _) => Shutdown();
            window.Show();
        }
        catch (Exception ex) when (!Cancellation.IsCancellationRequested)
        {
            VhLogger.Instance.LogError(ex, "Could not show the message window.");
            Shutdown();
        }
    }

    public static void Shutdown()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isShuttingDown = true;
            Cancellation.TryCancel();
            _lifetime?.Shutdown();
        });
    }

    public static void ShowMainWindow()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_mainWindow == null)
                return;

            _isKeptWhileConnected = false;
            _mainWindow.Show();
            if (_mainWindow.WindowState == WindowState.Minimized)
                _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        });
    }

    public static void ImportAccessKey(string accessKey)
    {
        lock (Lock)
            _pendingAccessKey = accessKey;
        _ = RunPending();
    }

    public static void QuickLaunch()
    {
        lock (Lock)
            _isQuickLaunchPending = true;
        _ = RunPending();
    }

    // Does what was asked, once the app is up; before then it is kept for StartMain.
    private static async Task RunPending()
    {
        NorbeLiaApi api;
        string? accessKey;
        bool isQuickLaunch;
        lock (Lock)
        {
            if (_api == null)
                return;

            api = _api;
            accessKey = _pendingAccessKey;
            isQuickLaunch = _isQuickLaunchPending;
            _pendingAccessKey = null;
            _isQuickLaunchPending = false;
        }

        // One at a time, in the order asked, and the key first: a quick launch asked with a key, or
        // just after it, connects to its profile.
        await PendingTurn.WaitAsync();
        try
        {
            if (accessKey != null)
            {
                var profile = await api.VpnProfiles.ImportAccessKey(accessKey, Cancellation.Token);
                _addedProfileId = profile.VpnProfileId;
                VhLogger.Instance.LogInformation("Added the profile {Name}.", profile.Name);
            }

            if (isQuickLaunch)
            {
                var profileId = _addedProfileId;
                _addedProfileId = null;
                await api.App.Connect(profileId, Cancellation.Token);
            }
        }
        catch (Exception ex) when (!Cancellation.IsCancellationRequested)
        {
            VhLogger.Instance.LogError(ex, "Could not do what the start asked.");
            ShowMainWindow();
        }
        finally
        {
            PendingTurn.Release();
        }

        if (_stateFollower != null)
            await _stateFollower.Read();
    }
}
