/*
 * The password that guards remote access on a headless service. It is kept in the service's storage
 * only as a salted PBKDF2 hash, beside the SHA-256 hashes of the sessions it handed out, so a
 * signed-in browser stays signed in across restarts. Setting a new password ends every session;
 * ClearFromStorage removes the file, after which anyone on the network may open the page and set
 * one again.
 */
using System.Security.Cryptography;
using System.Text;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppLogic.App.WebHosting;

public class RemoteAccessPassword(string storagePath)
{
    private const string FileName = "remote-access-password.json";
    private const int Iterations = 100_000;
    private const int HashBytes = 32;
    private const int SessionBytes = 32;
    // The oldest sessions are dropped past this many.
    private const int MaxSessions = 100;

    private readonly string _filePath = Path.Combine(storagePath, FileName);
    private readonly Lock _lock = new();
    private Stored? _stored = JsonFile.Read<Stored>(Path.Combine(storagePath, FileName));

    public bool IsSet => _stored is not null;

    public bool IsSession(string? session)
    {
        var stored = _stored;
        if (stored is null || string.IsNullOrEmpty(session))
            return false;

        var hash = HashSession(session);
        return stored.Sessions.Any(x => CryptographicOperations.FixedTimeEquals(Convert.FromHexString(x), hash));
    }

    // A new session for the right password, null for a wrong one or while none is set.
    public async Task<string?> SignIn(string password, CancellationToken cancellationToken)
    {
        var stored = _stored;
        if (stored is null)
            return null;

        // The hash is slow on purpose, so it runs off the request's thread.
        var hash = await Task.Run(() => HashPassword(password, Convert.FromHexString(stored.Salt)), cancellationToken).Vhc();
        if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(stored.Hash)))
            return null;

        var session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(SessionBytes));
        lock (_lock)
        {
            if (_stored != stored)
                return null; // the password changed meanwhile

            _stored = stored with { Sessions = [.. stored.Sessions.TakeLast(MaxSessions - 1), Convert.ToHexStringLower(HashSession(session))] };
            Save(_stored);
        }

        return session;
    }

    public async Task Set(string password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("The password is empty.", nameof(password));

        var salt = RandomNumberGenerator.GetBytes(HashBytes);
        var hash = await Task.Run(() => HashPassword(password, salt), cancellationToken).Vhc();
        lock (_lock)
        {
            _stored = new Stored(Convert.ToHexStringLower(salt), Convert.ToHexStringLower(hash), []);
            Save(_stored);
        }
    }

    public static void ClearFromStorage(string storagePath)
    {
        File.Delete(Path.Combine(storagePath, FileName));
    }

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);

    private static byte[] HashSession(string session) => SHA256.HashData(Encoding.UTF8.GetBytes(session));

    // Readable by its owner only.
    private void Save(Stored stored) =>
        JsonFile.Write(_filePath, stored, UnixFileMode.UserRead | UnixFileMode.UserWrite);

    private sealed record Stored(string Salt, string Hash, string[] Sessions);
}
