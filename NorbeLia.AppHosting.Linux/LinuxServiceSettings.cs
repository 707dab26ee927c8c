/*
 * The service's settings file: appsettings.json beside the binary, or the file NORBELIA_SETTINGS
 * names. A relative path in it is taken from the file's folder. IdleUpdateWaitSeconds overrides
 * how long the app must stay idle before a downloaded update installs itself.
 */
using System.Text.Json;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;

namespace NorbeLia.AppHosting.Linux;

public class LinuxServiceSettings
{
    public string? AppVersion { get; init; }
    public string? BuiltInAccessKey { get; init; }
    public Uri? UpdateInfoUrl { get; init; }
    public string? AccountsFilePath { get; set; }
    public string UiTheme { get; init; } = "dark";
    public int LocalWebPort { get; init; }
    public int RemoteWebPort { get; init; }
    public double? IdleUpdateWaitSeconds { get; init; }
    public DaemonServiceOptions Service { get; init; } = new();

    public static string FilePath =>
        Environment.GetEnvironmentVariable("NORBELIA_SETTINGS") ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static LinuxServiceSettings Load()
    {
        var filePath = Path.GetFullPath(FilePath);
        if (!File.Exists(filePath))
            return new LinuxServiceSettings();

        var settings = JsonSerializer.Deserialize<LinuxServiceSettings>(File.ReadAllText(filePath))!;
        if (settings.AccountsFilePath != null)
            settings.AccountsFilePath = Path.Combine(Path.GetDirectoryName(filePath)!, settings.AccountsFilePath);
        return settings;
    }
}
