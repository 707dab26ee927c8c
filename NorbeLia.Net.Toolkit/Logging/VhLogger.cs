/*
 * The process-wide logger. It logs nowhere until the program's start sets Instance.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorbeLia.Net.Toolkit.Logging;

public static class VhLogger
{
    public static ILogger Instance { get; set; } = NullLogger.Instance;
}
