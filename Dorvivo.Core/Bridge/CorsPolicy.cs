using System.Text.RegularExpressions;

namespace Dorvivo.Core.Bridge;

public static partial class CorsPolicy
{
    /// <summary>Origines fixes autorisées en plus des patterns.</summary>
    public static readonly IReadOnlySet<string> FixedOrigins = new HashSet<string>
    {
        "https://admin.dorvivo.example",
        "https://shop-app.example",
    };

    /// <summary>
    /// Matches dorvivo.fr or any subdomain depth, over https only. The dot before each label keeps
    /// names like xdorvivo.fr out. The pattern is case-sensitive, hence the lowercasing below.
    /// </summary>
    [GeneratedRegex(@"^https://([a-z0-9-]+\.)*dorvivo\.fr$")]
    private static partial Regex DorvivoOrigin();

    [GeneratedRegex(@"^http://(localhost|127\.0\.0\.1)(:\d{1,5})?$")]
    private static partial Regex LocalOrigin();

    /// <summary>extra : origines supplémentaires autorisées.</summary>
    public static bool OriginAllowed(string? origin, IEnumerable<string>? extra = null)
    {
        if (string.IsNullOrEmpty(origin)) return false;
        var o = origin.Trim().ToLowerInvariant().TrimEnd('/');
        return DorvivoOrigin().IsMatch(o)
            || LocalOrigin().IsMatch(o)
            || FixedOrigins.Contains(o)
            || (extra ?? Array.Empty<string>()).Any(e => e.Trim().ToLowerInvariant().TrimEnd('/') == o);
    }

    /// <summary>
    /// Anti DNS-rebinding : refuse tout Host autre que 127.0.0.1/localhost sur le port du pont.
    /// Un Host absent (HTTP/1.0) est accepté : origine locale de fait.
    /// </summary>
    public static bool HostAllowed(string? host, int port)
    {
        if (string.IsNullOrEmpty(host)) return true;
        var h = host.ToLowerInvariant();
        // The port must equal the bridge port, so any other localhost port is refused.
        return h == $"127.0.0.1:{port}" || h == $"localhost:{port}" || h == "127.0.0.1" || h == "localhost";
    }
}
