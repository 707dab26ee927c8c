/*
 * The user's choices that are kept as settings: always-on, the kill-switch mode, the interface
 * culture and the selected VPN profile.
 */
namespace NorbeLia.AppLogic.Api.Settings;

public class UserSettings
{
    public bool AlwaysOn { get; set; }
    public KillSwitchMode KillSwitch { get; set; }
    public string? CultureCode { get; set; }
    public Guid? CurrentVpnProfileId { get; set; }
}

public enum KillSwitchMode
{
    Off,
    UntilStop,
    Lockdown
}
