/*
 * Thrown when a lock that only one running instance may hold is already held.
 */
namespace NorbeLia.Core.Common.Exceptions;

public class AnotherInstanceIsRunningException(string message, Exception? innerException = null)
    : Exception(message, innerException);
