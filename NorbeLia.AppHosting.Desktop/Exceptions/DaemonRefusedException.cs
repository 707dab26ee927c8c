/*
 * Thrown on the caller's side when the service refuses its hello.
 */
namespace NorbeLia.AppHosting.Desktop.Exceptions;

public class DaemonRefusedException(string message) : Exception(message);
