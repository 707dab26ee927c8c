/*
 * These tests sign in through the app's account API against an accounts file written into
 * TestStorage. One account has only a password; the other also has a TOTP secret and one backup
 * code. A password sign-in survives a restart. Two-factor accepts either a TOTP code or the backup
 * code, and a used backup code is replaced in the file. A wrong password throws, while a wrong
 * code returns Failed and leaves no account signed in.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorbeLia.AppLogic.Api.Accounts;
using NorbeLia.Stubs;

namespace NorbeLia.AppLogic.App.Tests;

public class AccountTests
{
    private const string Secret = "JBFHX9CSUMMI2IFV";
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private static async Task<(NorbeLiaApp, string)> Start(TestStorage storage)
    {
        var accountsFilePath = Path.Combine(storage.Path, "accounts.json");
        // Uppercase hex SHA-256 of "secret"; both accounts share this hash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("secret")));
        await File.WriteAllTextAsync(accountsFilePath, JsonSerializer.Serialize(new object[]
        {
            new { Email = "ann@example.com", UserId = "u1", PasswordHash = hash },
            new { Email = "bob@example.com", UserId = "u2", PasswordHash = hash, TotpSecret = Secret, BackupCodes = new[] { "11112222" } }
        }), Ct);
        // The path is returned so a test can read the file after a backup code is used.
        return (await storage.Start(accountsFilePath: accountsFilePath), accountsFilePath);
    }

    private static SignInOptions Password(string email, string password) =>
        new() { ProviderId = "password", UserName = email, Password = password };

    /// <summary>
    /// These options carry no user name, so the code is checked against the sign-in begun by the
    /// password step before it.
    /// </summary>
    private static SignInOptions Code(string code) => new() { ProviderId = "password", TwoFactorCode = code };

    [Fact]
    public async Task Password_signs_in_and_the_account_is_kept()
    {
        await using var storage = new TestStorage();
        var (app, _) = await Start(storage);

        Assert.Equal(SignInState.Success, (await app.Api.Account.SignIn(Password("ann@example.com", "secret"), Ct)).State);
        await storage.Stop(app);
        app = await storage.Start();
        Assert.Equal("ann@example.com", (await app.Api.Account.Get(Ct))?.Email);

        await app.Api.Account.SignOut(Ct);
        Assert.Null(await app.Api.Account.Get(Ct));
    }

    [Fact]
    public async Task Two_factor_takes_the_code_then_a_backup_code_that_is_replaced()
    {
        await using var storage = new TestStorage();
        var (app, accountsFilePath) = await Start(storage);
        var account = app.Api.Account;

        Assert.Equal(SignInState.RequiresTwoFactor, (await account.SignIn(Password("bob@example.com", "secret"), Ct)).State);
        // Totp.Code computes the code from the secret and the current time.
        Assert.Equal(SignInState.Success, (await account.SignIn(Code(Totp.Code(Secret, DateTimeOffset.UtcNow)), Ct)).State);
        await account.SignOut(Ct);

        await account.SignIn(Password("bob@example.com", "secret"), Ct);
        var result = await account.SignIn(Code("11112222"), Ct);
        Assert.Equal(SignInState.Success, result.State);
        // The new backup code is written to the file as a JSON string, and the used one is gone.
        Assert.Contains($"\"{result.NewBackupCode}\"", await File.ReadAllTextAsync(accountsFilePath, Ct));
        Assert.DoesNotContain("11112222", await File.ReadAllTextAsync(accountsFilePath, Ct));
        await account.Refresh(Ct);
        Assert.Equal("u2", (await account.Get(Ct))?.UserId);
    }

    [Fact]
    public async Task Wrong_password_throws_and_a_wrong_code_fails()
    {
        await using var storage = new TestStorage();
        var (app, _) = await Start(storage);
        var account = app.Api.Account;

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => account.SignIn(Password("ann@example.com", "nope"), Ct));
        await account.SignIn(Password("bob@example.com", "secret"), Ct);
        // A wrong code gives the Failed state instead of an exception, and Get then shows no
        // account signed in.
        Assert.Equal(SignInState.Failed, (await account.SignIn(Code("000000x"), Ct)).State);
        Assert.Null(await account.Get(Ct));
    }
}
