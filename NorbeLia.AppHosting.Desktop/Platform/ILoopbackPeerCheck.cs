/*
 * The platform's check of a loopback peer. No job calls it yet, so it has no members.
 */
namespace NorbeLia.AppHosting.Desktop.Platform;

public interface ILoopbackPeerCheck;
