/*
 * The platform's check of a loopback peer. Nothing calls it yet, so it has no members.
 */
namespace NorbeLia.AppHosting.Desktop.Platform;

public interface ILoopbackPeerCheck;
