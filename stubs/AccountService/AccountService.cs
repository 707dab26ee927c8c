/*
 * Stand-in for the account (sign-in) service, which cannot be had here. Compiled into the app
 * (NorbeLia.AppLogic.App), which signs in through it. It checks an accounts file, a JSON array of
 *   { "Email": "a@example.com", "UserId": "u1", "PasswordHash": "<SHA-256 of the password, hex>",
 *     "TotpSecret": "<base32 secret, or null for no two-factor>", "BackupCodes": ["12345678"] }
 * (make a hash with `printf %s PASSWORD | sha256sum`, a code with `oathtool --totp -b SECRET`).
 * A used backup code is replaced in the file by a new one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorbeLia.Stubs;

internal class AccountServiceAccount
{
    public required string Email { get; set; }
    public required string UserId { get; set; }
    public required string PasswordHash { get; set; }
    public string? TotpSecret { get; set; }
    public List<string> BackupCodes { get; set; } = [];
}

internal class AccountService(string accountsFilePath)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly Lock FileLock = new();

    // Throws UnauthorizedAccessException when the email or the password is wrong.
    public AccountServiceAccount CheckPassword(string email, string password)
    {
        var account = Read().FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        if (account == null || !CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(account.PasswordHash)))
            throw new UnauthorizedAccessException("The email or the password is wrong.");

        return account;
    }

    // Takes the current authenticator code or a backup code; a backup code is used up and the
    // replacement is given back.
    public bool CheckTwoFactorCode(string userId, string code, out string? newBackupCode)
    {
        newBackupCode = null;
        lock (FileLock)
        {
            var accounts = Read();
            var account = accounts.FirstOrDefault(x => x.UserId == userId);
            if (account?.TotpSecret == null)
                return false;

            var now = DateTimeOffset.UtcNow;
            // One step either way allows for clocks that differ a little.
            if (new[] { -30, 0, 30 }.Any(x => Totp.Code(account.TotpSecret, now.AddSeconds(x)) == code))
                return true;

            var index = account.BackupCodes.IndexOf(code);
            if (index < 0)
                return false;

            newBackupCode = RandomNumberGenerator.GetString("0123456789", 8);
            account.BackupCodes[index] = newBackupCode;
            File.WriteAllText(accountsFilePath, JsonSerializer.Serialize(accounts, JsonOptions));
            return true;
        }
    }

    public AccountServiceAccount? Find(string userId) => Read().FirstOrDefault(x => x.UserId == userId);

    private List<AccountServiceAccount> Read()
    {
        return JsonSerializer.Deserialize<List<AccountServiceAccount>>(File.ReadAllText(accountsFilePath)) ?? [];
    }
}

// RFC 6238 codes: HMAC-SHA1 over 30-second steps, six digits.
internal static class Totp
{
    public static string Code(string base32Secret, DateTimeOffset time)
    {
        var counter = BitConverter.GetBytes(time.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(counter);

        var hash = HMACSHA1.HashData(Base32Decode(base32Secret), counter);
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    private static byte[] Base32Decode(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant().TrimEnd('='))
        {
            var index = alphabet.IndexOf(c);
            if (index < 0)
                continue; // spaces and dashes that group the secret

            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits < 8)
                continue;

            bits -= 8;
            bytes.Add((byte)(buffer >> bits));
            buffer &= (1 << bits) - 1;
        }

        return bytes.ToArray();
    }
}
