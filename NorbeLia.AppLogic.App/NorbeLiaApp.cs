/*
 * The app: its settings, VPN profiles, connection, updates, account and log, all kept in one
 * storage folder. Create loads the storage, logs to storage/service.log as well as where the host
 * logged before, and starts the always-on connect, the update check with its background download
 * and the web server. Api is the in-process implementation of every part of the app's API.
 */
using Microsoft.Extensions.Logging;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Settings;
using NorbeLia.AppLogic.Api.VpnProfiles;
using NorbeLia.AppLogic.App.Services;
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;
using NorbeLia.Stubs;
using System.Reflection;

namespace NorbeLia.AppLogic.App;

public sealed partial class NorbeLiaApp : IAsyncDisposable
{
    private const string DefaultCultureCode = "en";
    private static readonly TimeSpan TunnelConnectDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Cancelled first in DisposeAsync, so the always-on connect and the update check that Create
    /// starts in the background stop when the app is disposed.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly LogFileLoggerProvider _logFileLoggerProvider;
    /// <summary>
    /// The VhLogger.Instance seen at construction. DisposeAsync puts it back only if
    /// VhLogger.Instance still holds this app's tee logger.
    /// </summary>
    private readonly ILogger _previousLogger;
    private readonly ILogger _logger;
    private readonly string _userSettingsFilePath;
    /// <summary>
    /// Read and replaced only under Lock. Callers get clones, so they can change it only through
    /// SetUserSettings, ImportAccessKey or Connect, and each of those also writes the file.
    /// </summary>
    private UserSettings _userSettings;
    /// <summary>
    /// Set by Connect and cleared only when that same tunnel reports Disconnected. While it is set,
    /// Connect makes no new tunnel.
    /// </summary>
    private VpnTunnel? _tunnel;
    /// <summary>
    /// Raised under Lock each time Connect makes a new tunnel, and read without the lock through
    /// Volatile.Read.
    /// </summary>
    private int _connectCount;

    internal NorbeLiaAppOptions Options { get; }
    internal string? AppVersion { get; }
    // Guards the settings, the profiles and the tunnel.
    internal Lock Lock { get; } = new();
    internal VpnProfileStore Profiles { get; }

    public NorbeLiaApi Api { get; }
    public DesktopAppUpdaterProvider Updater { get; }
    public AppConnectionState ConnectionState { get; private set; }
    public event EventHandler? ConnectionStateChanged;
    public int ConnectCount => Volatile.Read(ref _connectCount);
    /// <summary>
    /// For example, a caller reads ConnectCount as 3, and a later Connect that makes a tunnel
    /// raises it to 4, so IsConnectBegunSince(3) is true. A Connect that returns early because a
    /// tunnel exists leaves the count unchanged.
    /// </summary>
    public bool IsConnectBegunSince(int connectCount) => ConnectCount > connectCount;

    /// <summary>
    /// The constructor's file logger and ReadLog both take the path from here, so the log that is
    /// read is the one being written.
    /// </summary>
    public static string LogFilePath(string storagePath) => Path.Combine(storagePath, "service.log");

    // Read with sharing, so it works while the log is being written; empty while there is none.
    public static async Task<string> ReadLog(string storagePath, CancellationToken cancellationToken)
    {
        var filePath = LogFilePath(storagePath);
        if (!File.Exists(filePath))
            return "";

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync(cancellationToken).Vhc();
    }

    private NorbeLiaApp(NorbeLiaAppOptions options)
    {
        Options = options;
        // Runs before the log file, the settings file and the profiles file are opened inside the
        // folder. It does nothing when the folder already exists.
        Directory.CreateDirectory(options.StoragePath);
        // AppVersion stays null when the options give none and the entry assembly or its version
        // is unavailable.
        AppVersion = options.AppVersion ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

        // Every log entry goes to the host's logger as before and to the log file.
        _previousLogger = VhLogger.Instance;
        _logFileLoggerProvider = new LogFileLoggerProvider(LogFilePath(options.StoragePath));
        _logger = new TeeLogger(_previousLogger, _logFileLoggerProvider.CreateLogger("NorbeLia"));
        // The previous logger is captured before it is replaced, so the tee never includes itself.
        // From here on, everything that logs through VhLogger, including Create and the background
        // tasks, also writes to the file.
        VhLogger.Instance = _logger;

        _userSettingsFilePath = Path.Combine(options.StoragePath, "user-settings.json");
        // A missing settings file, or any case where Read gives null, starts from default
        // settings.
        _userSettings = JsonFile.Read<UserSettings>(_userSettingsFilePath) ?? new UserSettings();
        Profiles = new VpnProfileStore(Path.Combine(options.StoragePath, "vpn-profiles.json"));
        // The built-in key is imported only into an empty store. ImportAccessKey then makes it the
        // current profile, because no current id resolves yet.
        if (Profiles.IsEmpty && options.BuiltInAccessKey != null)
            ImportAccessKey(options.BuiltInAccessKey);

        Updater = new DesktopAppUpdaterProvider(options.UpdateInfoUrl, AppVersion, options.StoragePath);
        Api = new NorbeLiaApi
        {
            App = new AppService(this),
            VpnProfiles = new VpnProfilesService(this),
            Account = new AccountApiService(options.StoragePath, options.AccountsFilePath),
            Starlink = new StarlinkService(this)
        };
    }

    public static async Task<NorbeLiaApp> Create(NorbeLiaAppOptions options, CancellationToken cancellationToken)
    {
        // If anything below throws, such as StartWebHost, the app is disposed before the exception
        // is rethrown. That restores the host's logger and closes the log file.
        var app = new NorbeLiaApp(options);
        try
        {
            VhLogger.Instance.LogInformation("{AppName} {Version} started.", options.AppName, app.AppVersion);
            // The connect and the update check are not awaited. Each one logs its own failure, so
            // neither can fail Create.
            if (app.GetUserSettings().AlwaysOn)
                _ = app.ConnectInBackground();

            _ = app.CheckUpdateInBackground();
            await app.StartWebHost(cancellationToken).Vhc();
            return app;
        }
        catch
        {
            await app.DisposeAsync().Vhc();
            throw;
        }
    }

    private async Task ConnectInBackground()
    {
        try
        {
            // A null id connects with the current profile. Its errors, such as having no profile
            // at all, are logged rather than thrown.
            await Connect(null, _disposeCts.Token).Vhc();
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogError("Always-on could not connect: {Message}", ex.Message);
        }
    }

    private async Task CheckUpdateInBackground()
    {
        try
        {
            await Updater.CheckAndDownload(_disposeCts.Token).Vhc();
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogWarning("The update check failed: {Message}", ex.Message);
        }
    }

    internal UserSettings GetUserSettings()
    {
        lock (Lock)
            return JsonFile.Clone(_userSettings);
    }

    internal void SetUserSettings(UserSettings userSettings)
    {
        lock (Lock)
        {
            // The argument is cloned so that later changes to the caller's object do not reach the
            // stored settings. The file is written inside the lock, so memory and file agree.
            _userSettings = JsonFile.Clone(userSettings);
            JsonFile.Write(_userSettingsFilePath, _userSettings);
        }
    }

    internal string CultureCode
    {
        get
        {
            lock (Lock)
                return _userSettings.CultureCode ?? DefaultCultureCode;
        }
    }

    // The profile that Connect uses when it is given none.
    internal VpnProfileInfo? CurrentVpnProfile
    {
        get
        {
            // Null when no current id is stored or when that id names no profile in the store.
            lock (Lock)
                return Profiles.Find(_userSettings.CurrentVpnProfileId)?.ToInfo();
        }
    }

    // The first profile imported becomes the current one.
    internal VpnProfileInfo ImportAccessKey(string accessKey)
    {
        lock (Lock)
        {
            // For a repeated key this is the existing profile.
            var profile = Profiles.Import(accessKey);
            // On the first import the current id is null. Find(null) then gives null, so the new
            // profile becomes current. Later imports leave a resolvable current profile unchanged.
            if (Profiles.Find(_userSettings.CurrentVpnProfileId) == null)
            {
                _userSettings.CurrentVpnProfileId = profile.VpnProfileId;
                JsonFile.Write(_userSettingsFilePath, _userSettings);
            }

            return profile.ToInfo();
        }
    }

    // Returns once connected; a tunnel already connecting or connected is left as it is.
    internal async Task Connect(Guid? vpnProfileId, CancellationToken cancellationToken)
    {
        VpnTunnel tunnel;
        lock (Lock)
        {
            if (vpnProfileId != null && vpnProfileId != _userSettings.CurrentVpnProfileId)
            {
                // Get throws KeyNotFoundException for an unknown id before anything is saved.
                Profiles.Get(vpnProfileId.Value);
                _userSettings.CurrentVpnProfileId = vpnProfileId;
                JsonFile.Write(_userSettingsFilePath, _userSettings);
            }

            var profile = Profiles.Find(_userSettings.CurrentVpnProfileId) ??
                          throw new InvalidOperationException("There is no VPN profile to connect with: import an access key first.");
            // The current profile has already been saved above. So a call naming another profile
            // while a tunnel exists changes the current profile but leaves the running tunnel on
            // its own server.
            if (_tunnel != null)
                return;

            _connectCount++;
            // The tunnel is stored and its handler is attached under the lock, so a concurrent
            // Connect sees it and returns. The tunnel's Connect is awaited below, outside the
            // lock.
            tunnel = _tunnel = new VpnTunnel(profile.ServerEndPoint, TunnelConnectDelay);
            tunnel.StateChanged += Tunnel_StateChanged;
            VhLogger.Instance.LogInformation("Connecting to {Profile} ({Premium}).", profile.Name,
                string.IsNullOrEmpty(profile.AccessCode) ? "free" : "premium");
        }

        await tunnel.Connect(cancellationToken).Vhc();
    }

    internal Task Disconnect()
    {
        VpnTunnel? tunnel;
        // The tunnel is only read here. _tunnel is cleared by the Disconnected case in
        // Tunnel_StateChanged.
        lock (Lock)
            tunnel = _tunnel;

        tunnel?.Dispose();
        return Task.CompletedTask;
    }

    // Runs under the tunnel's lock, so the app's states follow the tunnel's in order.
    private void Tunnel_StateChanged(object? sender, EventArgs e)
    {
        var tunnel = (VpnTunnel)sender!;
        switch (tunnel.State)
        {
            case VpnTunnelState.Connecting:
                SetConnectionState(AppConnectionState.Connecting);
                break;

            case VpnTunnelState.Connected:
                VhLogger.Instance.LogInformation("Connected.");
                SetConnectionState(AppConnectionState.Connected);
                break;

            case VpnTunnelState.Disconnected:
                lock (Lock)
                    if (_tunnel == tunnel)
                        _tunnel = null;

                VhLogger.Instance.LogInformation("Disconnected.");
                SetConnectionState(AppConnectionState.Disconnected);
                // Listeners see Disconnected and then None. GetState treats only None as idle and
                // able to connect again.
                SetConnectionState(AppConnectionState.None);
                break;
        }
    }

    private void SetConnectionState(AppConnectionState state)
    {
        // Not under Lock. The event is raised on the thread that reported the tunnel's state.
        ConnectionState = state;
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        // Background work is cancelled first. Next come the tunnel and the web server, and then
        // the updater.
        _disposeCts.TryCancel();
        await Disconnect().Vhc();
        await StopWebHost().Vhc();
        Updater.Dispose();
        // Logged while the file logger is still open, so this line reaches service.log before the
        // provider is disposed at the end.
        VhLogger.Instance.LogInformation("{AppName} stopped.", Options.AppName);

        // The host's logger is given back, unless another logger was set since.
        if (VhLogger.Instance == _logger)
            VhLogger.Instance = _previousLogger;
        _logFileLoggerProvider.Dispose();
    }

    // Writes each entry to two loggers.
    private sealed class TeeLogger(ILogger first, ILogger second) : ILogger
    {
        /// <summary>
        /// Scopes are not passed to either logger.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// True when either logger takes the level. Each one still applies its own level inside
        /// Log.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => first.IsEnabled(logLevel) || second.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            first.Log(logLevel, eventId, state, exception, formatter);
            // The second logger is called only after the first returns. An exception from the
            // first one skips the second.
            second.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
