/*
 * Signs the user in or out through the daemon, and each command's action runs inside
 * DaemonSession.Run, which supplies the API and a cancellation token. Sign-in checks for an
 * existing account first and returns without prompting if one exists. Otherwise it reads an email
 * and a hidden password, and sends a second request carrying only the code when two-factor is
 * required. It prints any new backup code and then refreshes the account to report who is signed
 * in. Prompts go to standard error, so standard output carries only results.
 */
using System.CommandLine;
using System.Text;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.Accounts;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class SignInCommand
{
    private const string PasswordProviderId = "password";

    public static Command Create(IDesktopPlatform platform)
    {
        // Zero-or-one arity lets the email be omitted, so GetValue returns null and Run prompts
        // for it instead.
        var emailArgument = new Argument<string>("email")
        {
            Description = "The account's email. None asks for it.",
            Arity = ArgumentArity.ZeroOrOne
        };

        var command = new Command("sign-in", "Sign in to your account. The password is asked for, or read from standard input.");
        command.Add(emailArgument);
        command.SetAction((parseResult, cancellationToken) =>
            DaemonSession.Run(platform, async (api, token) =>
                await Run(api, platform.Paths.CommandName, parseResult.GetValue(emailArgument), token), cancellationToken));
        return command;
    }

    public static Command CreateSignOut(IDesktopPlatform platform)
    {
        var command = new Command("sign-out", "Sign out of your account.");
        command.SetAction((_, cancellationToken) =>
            DaemonSession.Run(platform, async (api, token) =>
            {
                await api.Account.SignOut(token);
                await CliPrinter.Line("Signed out.", token);
                return 0;
            }, cancellationToken));
        return command;
    }

    private static async Task<int> Run(NorbeLiaApi api, string commandName, string? email, CancellationToken cancellationToken)
    {
        // An existing account short-circuits the whole flow and returns 0 without reading anything
        // from the console.
        var account = await api.Account.Get(cancellationToken);
        if (account is not null)
        {
            await CliPrinter.Line($"Signed in as {account.Email ?? account.UserId}. To change it: {commandName} sign-out", cancellationToken);
            return 0;
        }

        // A blank or whitespace-only argument counts as missing, so it is asked for. A given email
        // is trimmed.
        email = string.IsNullOrWhiteSpace(email) ? ReadLine("Email: ") : email.Trim();
        var password = ReadSecret("Password: ");
        var result = await api.Account.SignIn(new SignInOptions
        {
            ProviderId = PasswordProviderId,
            UserName = email,
            Password = password
        }, cancellationToken);

        if (result.State == SignInState.RequiresTwoFactor)
        {
            // The second request carries only the provider and the code, not the email or
            // password.
            result = await api.Account.SignIn(new SignInOptions
            {
                ProviderId = PasswordProviderId,
                TwoFactorCode = ReadLine("Code from your authenticator app, or a backup code: ")
            }, cancellationToken);
        }

        // Any state other than Success ends here with an exception, whichever of the two requests
        // produced it.
        if (result.State != SignInState.Success)
            throw new InvalidOperationException("The code was not accepted.");

        // A backup code is shown once; this is the only time it can be written down.
        if (result.NewBackupCode is not null)
            await CliPrinter.Line($"Your new backup code, shown only now: {result.NewBackupCode}", cancellationToken);

        // The account is refreshed before reading. If it is still null or has no email, the typed
        // email is printed instead.
        await api.Account.Refresh(cancellationToken);
        account = await api.Account.Get(cancellationToken);
        await CliPrinter.Line($"Signed in as {account?.Email ?? email}.", cancellationToken);
        return 0;
    }

    private static string ReadLine(string prompt)
    {
        // With redirected input the prompt is skipped, so piped input produces no prompt text.
        if (!Console.IsInputRedirected)
            Console.Error.Write(prompt);

        var line = Console.In.ReadLine()?.Trim();
        if (!string.IsNullOrEmpty(line))
            return line;

        // End of input (null) and an empty trimmed line both throw. "Email: " is reported as
        // "Email".
        throw new InvalidOperationException($"Nothing was given for: {prompt.TrimEnd(' ', ':')}");
    }

    // Shows nothing as it is typed, so the password never ends up in a terminal's scrollback.
    private static string ReadSecret(string prompt)
    {
        // Piped input cannot be read key by key, so the secret is read as an ordinary trimmed
        // line.
        if (Console.IsInputRedirected)
            return ReadLine(prompt);

        _ = Console.KeyAvailable;
        Console.Error.Write(prompt);
        var builder = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.Error.WriteLine();
                if (builder.Length <= 0) throw new InvalidOperationException($"Nothing was given for: {prompt.TrimEnd(' ', ':')}");
                return builder.ToString();
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace on an empty buffer does nothing.
                if (builder.Length > 0)
                    builder.Length--;
                continue;
            }

            // Control characters, such as Tab or Escape, are dropped rather than stored.
            if (!char.IsControl(key.KeyChar))
                builder.Append(key.KeyChar);
        }
    }
}
