/*
 * Declares the account part of the app's API and the types it passes: reading the signed-in
 * account, signing in through a provider with an optional user name, password and second-factor
 * code, signing out and refreshing. A sign-in reports one of three states and may carry a new
 * backup code.
 */
namespace NorbeLia.AppLogic.Api.Accounts;

public interface IAccountApi
{
    // Null while nobody is signed in.
    Task<AppAccount?> Get(CancellationToken cancellationToken);
    Task<SignInResult> SignIn(SignInOptions options, CancellationToken cancellationToken);
    Task SignOut(CancellationToken cancellationToken);
    Task Refresh(CancellationToken cancellationToken);
}

public class AppAccount
{
    public required string UserId { get; init; }
    public string? Email { get; init; }
}

public class SignInOptions
{
    public required string ProviderId { get; init; }
    public string? UserName { get; init; }
    public string? Password { get; init; }
    public string? TwoFactorCode { get; init; }
}

public class SignInResult
{
    public required SignInState State { get; init; }
    public string? NewBackupCode { get; init; }
}

public enum SignInState
{
    Success,
    RequiresTwoFactor,
    Failed
}
