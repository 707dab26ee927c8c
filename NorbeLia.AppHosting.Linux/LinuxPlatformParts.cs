/*
 * The Linux parts nothing calls yet, in their plainest form: the loopback peer check and the
 * desktop session, which hold nothing, and the service's setup as a systemd unit that runs
 * `norbelia host`.
 */
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Platform;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Linux;

public class LinuxLoopbackPeerCheck : ILoopbackPeerCheck;

public class LinuxDesktopSession : IDesktopSession;

public class SystemdInstanceSetup : IAppInstanceSetup
{
    private const string UnitFilePath = "/etc/systemd/system/norbelia.service";

    public async Task<int> Install(CancellationToken cancellationToken)
    {
        await File.WriteAllTextAsync(UnitFilePath,
            $"[Unit]\nDescription=NorbeLia VPN\n\n[Service]\nExecStart={Environment.ProcessPath} host\n\n[Install]\nWantedBy=multi-user.target\n",
            cancellationToken).Vhc();
        return await SystemdInstanceController.Systemctl(cancellationToken, false, "daemon-reload") is var code and not 0
            ? code
            : await SystemdInstanceController.Systemctl(cancellationToken, false, "enable", "--now", "norbelia").Vhc();
    }

    public async Task<int> Uninstall(CancellationToken cancellationToken)
    {
        var code = await SystemdInstanceController.Systemctl(cancellationToken, false, "disable", "--now", "norbelia").Vhc();
        File.Delete(UnitFilePath);
        return code;
    }
}
