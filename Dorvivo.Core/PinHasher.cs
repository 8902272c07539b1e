using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Dorvivo.Core;

/// <summary>
/// Code PIN à 4–8 chiffres haché en PBKDF2-SHA256.
/// Format stocké : <c>v1$&lt;itérations&gt;$&lt;sel-hex&gt;$&lt;clé-hex&gt;</c>.
/// </summary>
public static partial class PinHasher
{
    /// <summary>Nombre d'itérations PBKDF2 par défaut.</summary>
    public const int Iterations = 20000;
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;

    [GeneratedRegex(@"^[0-9]{4,8}$")]
    private static partial Regex PinRe();

    public static bool IsValidPin(string? pin) => pin is not null && PinRe().IsMatch(pin);

    /// <param name="salt">Sel fixe fourni par les tests ; aléatoire sinon.</param>
    public static string Hash(string pin, byte[]? salt = null, int iterations = Iterations)
    {
        // Each hash gets 16 fresh random bytes unless a salt is passed in.
        salt ??= RandomNumberGenerator.GetBytes(SaltBytes);
        var key = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(pin), salt, iterations,
            HashAlgorithmName.SHA256, KeyBytes);
        // The iteration count is stored with the hash, so changing Iterations leaves existing
        // hashes verifiable.
        return $"v1${iterations}${Convert.ToHexString(salt).ToLowerInvariant()}${Convert.ToHexString(key).ToLowerInvariant()}";
    }

    /// <summary>Vrai si <paramref name="pin"/> correspond au hachage stocké. Comparaison en temps constant.</summary>
    public static bool Verify(string? pin, string? stored)
    {
        if (pin is null || stored is null) return false;
        var p = stored.Split('$');
        if (p.Length != 4 || p[0] != "v1") return false;
        // The upper bound caps the derivation work that a stored string can demand.
        if (!int.TryParse(p[1], out var iterations) || iterations is < 1 or > 1_000_000) return false;
        byte[] salt, expected;
        try
        {
            // FromHexString throws FormatException on odd length or non-hex characters, which is
            // caught below.
            salt = Convert.FromHexString(p[2]);
            expected = Convert.FromHexString(p[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (salt.Length == 0 || expected.Length == 0) return false;
        // The key length comes from the stored value, so FixedTimeEquals compares arrays of equal
        // length.
        var got = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(pin), salt, iterations,
            HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(expected, got);
    }
}

/// <summary>Déverrouillage par une série de taps (5 par défaut) dans une fenêtre glissante
/// (3 secondes par défaut) : les taps plus vieux que la fenêtre sont oubliés.</summary>
public sealed class CornerTapDetector(int requiredTaps = 5, long windowMs = 3000L)
{
    private readonly Queue<long> _taps = new();

    /// <summary>Vrai quand le nombre de taps requis est atteint dans la fenêtre (la file est alors réinitialisée).</summary>
    public bool OnTap(long timeMs)
    {
        _taps.Enqueue(timeMs);
        while (_taps.Count > 0 && timeMs - _taps.Peek() > windowMs) _taps.Dequeue();
        if (_taps.Count >= requiredTaps)
        {
            // Clearing the queue means a sixth tap cannot immediately unlock again.
            _taps.Clear();
            return true;
        }
        return false;
    }

    public void Reset() => _taps.Clear();
}

/// <summary>Pure (testable) : au <see cref="MaxFailures"/>-ième PIN faux d'affilée, verrouille pendant
/// <see cref="LockMs"/> et remet le compteur à zéro. On passe <c>nowMs</c> à chaque échec.</summary>
public static class PinLockout
{
    public const int MaxFailures = 5;
    public const long LockMs = 60_000L;

    /// <returns>(nouveau compteur d'échecs, horodatage de fin de verrou — 0 si pas encore verrouillé).</returns>
    public static (int Failures, long LockedUntilMs) OnFailure(int failures, long nowMs)
    {
        // With four prior failures, the fifth returns (0, nowMs + 60000). With three, it returns
        // (4, 0).
        if (failures + 1 < MaxFailures) return (failures + 1, 0L);
        return (0, nowMs + LockMs);
    }
}
