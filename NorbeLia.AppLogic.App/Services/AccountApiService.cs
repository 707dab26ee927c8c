/*
 * The in-process IAccountApi, signing in through the sign-in service's stand-in. A password
 * sign-in of an account with two-factor answers RequiresTwoFactor and remembers who it was; the
 * next sign-in then carries only the code. The signed-in account is kept in storage/account.json.
 */
using NorbeLia.AppLogic.Api.Accounts;
using NorbeLia.Stubs;

namespace NorbeLia.AppLogic.App.Services;

internal class AccountApiService(string storagePath, string? accountsFilePath) : IAccountApi
{
    private readonly Lock _lock = new();
    private readonly string _accountFilePath = Path.Combine(storagePath, "account.json");
    private string? _twoFactorUserId;

    private AccountService Service => accountsFilePath != null
        ? new AccountService(accountsFilePath)
        : throw new InvalidOperationException("No sign-in service is set up.");

    public Task<AppAccount?> Get(CancellationToken cancellationToken)
    {
        lock (_lock)
            return Task.FromResult(JsonFile.Read<AppAccount>(_accountFilePath));
    }

    // A wrong password throws UnauthorizedAccessException; a wrong code answers Failed.
    public Task<SignInResult> SignIn(SignInOptions options, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            AccountServiceAccount? account;
            string? newBackupCode = null;
            if (options.TwoFactorCode != null)
            {
                var userId = _twoFactorUserId;
                _twoFactorUserId = null;
                account = userId != null && Service.CheckTwoFactorCode(userId, options.TwoFactorCode.Trim(), out newBackupCode)
                    ? Service.Find(userId)
                    : null;
                if (account == null)
                    return Task.FromResult(new SignInResult { State = SignInState.Failed });
            }
            else
            {
                account = Service.CheckPassword(options.UserName ?? "", options.Password ?? "");
                if (account.TotpSecret != null)
                {
                    _twoFactorUserId = account.UserId;
                    return Task.FromResult(new SignInResult { State = SignInState.RequiresTwoFactor });
                }
            }

            Save(account);
            return Task.FromResult(new SignInResult { State = SignInState.Success, NewBackupCode = newBackupCode });
        }
    }

    public Task SignOut(CancellationToken cancellationToken)
    {
        lock (_lock)
            File.Delete(_accountFilePath);
        return Task.CompletedTask;
    }

    // An account the service no longer has is signed out.
    public Task Refresh(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            var userId = JsonFile.Read<AppAccount>(_accountFilePath)?.UserId;
            if (userId == null)
                return Task.CompletedTask;

            var account = Service.Find(userId);
            if (account == null)
                File.Delete(_accountFilePath);
            else
                Save(account);
        }

        return Task.CompletedTask;
    }

    private void Save(AccountServiceAccount account)
    {
        JsonFile.Write(_accountFilePath, new AppAccount { UserId = account.UserId, Email = account.Email });
    }
}
