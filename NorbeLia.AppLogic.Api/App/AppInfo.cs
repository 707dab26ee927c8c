using NorbeLia.AppLogic.Api.Settings;

namespace NorbeLia.AppLogic.Api.App;

public class AppInfo
{
    public required AppDescriptor Descriptor { get; init; }
    public required UserSettings UserSettings { get; init; }
    // The app's own page on this device, with its local token; null while the web server is off.
    public Uri? WebUrl { get; init; }
}

public class AppDescriptor
{
    public required string AppName { get; init; }
    public string? Version { get; init; }
}
