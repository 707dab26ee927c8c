/*
 * Stands in for WatsonWebserver.Core.WebserverSettings (WatsonWebserver is not served here): the
 * address and port a server listens on.
 */
namespace WatsonWebserver.Core;

public class WebserverSettings(string hostname, int port)
{
    public string Hostname { get; set; } = hostname;
    public int Port { get; set; } = port;
}
