/*
 * The user's desktop session as the platform sees it. Nothing calls it yet, so it has no members.
 */
namespace NorbeLia.AppHosting.Desktop.Platform;

public interface IDesktopSession;
