/*
 * Carries an error across the control channel as its type name and message, and makes it an
 * exception again on the other side: of the same type where that type is loaded here and takes a
 * message, else a plain Exception with the message.
 */
namespace NorbeLia.AppLogic.Api.Extensions;

public class ApiError
{
    public required string TypeName { get; init; }
    public required string Message { get; init; }
}

public static class ApiErrorExtensions
{
    public static ApiError ToApiError(this Exception ex)
    {
        return new ApiError { TypeName = ex.GetType().FullName ?? ex.GetType().Name, Message = ex.Message };
    }

    public static Exception ToException(this ApiError error)
    {
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .Select(x => x.GetType(error.TypeName))
            .FirstOrDefault(x => x != null && typeof(Exception).IsAssignableFrom(x));

        // A message-only constructor, or one that also takes an inner exception, which stays null.
        var constructor = type?.GetConstructor([typeof(string)]);
        if (constructor != null)
            return (Exception)constructor.Invoke([error.Message]);

        constructor = type?.GetConstructor([typeof(string), typeof(Exception)]);
        return constructor != null
            ? (Exception)constructor.Invoke([error.Message, null])
            : new Exception(error.Message);
    }
}
