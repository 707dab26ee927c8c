/*
 * Remote access as reported: whether it is on, whether it is kept on, its URLs and its connected
 * devices.
 */
namespace NorbeLia.AppLogic.Api.App;

public class RemoteAccessState
{
    public bool IsActive { get; init; }
    public bool IsAlwaysOn { get; init; }
    public IReadOnlyList<Uri> Urls { get; init; } = [];
    public IReadOnlyList<string> ConnectedDevices { get; init; } = [];
}
