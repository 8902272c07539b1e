using System.Text.RegularExpressions;

namespace Dorvivo.Core;

/// <summary>
/// Les adresses des restaurants sur la plateforme : validation des slugs et des hôtes, extraction
/// d'une cible depuis une saisie libre et construction des URL par type d'appareil.
/// </summary>
public static partial class DorvivoUrls
{
    public const string PlatformDomain = "dorvivo.fr";

    /// <summary>Lettres minuscules, chiffres et tirets, sans tiret en tête ni en fin.</summary>
    [GeneratedRegex(@"^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$")]
    private static partial Regex SlugRe();

    [GeneratedRegex(@"^[a-z0-9.-]+$")]
    private static partial Regex HostRe();

    public static bool IsValidSlug(string s) => SlugRe().IsMatch(s);

    /// Les hôtes acceptés : le domaine de la plateforme, ses sous-domaines et ceux d'<see cref="ExtraHosts"/>.
    public static bool IsAllowedHost(string? rawHost)
    {
        // Lowercasing and trimming one trailing dot let "Dorvivo.FR." match. A null host becomes
        // null here and is rejected on the next line.
        var h = rawHost?.ToLowerInvariant().TrimEnd('.');
        if (string.IsNullOrEmpty(h)) return false;
        // The leading dot in the suffix stops a host such as "xdorvivo.fr" from passing as a
        // subdomain.
        return h == PlatformDomain
            || h.EndsWith($".{PlatformDomain}", StringComparison.Ordinal)
            || ExtraHosts.Contains(h);
    }

    /// <summary>URL absolue en https, sur le port par défaut, sans identifiants, vers un hôte autorisé.</summary>
    public static bool IsAllowedUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
        // With https, IsDefaultPort is true for 443, so only the implicit port or an explicit
        // ":443" passes.
        if (!uri.IsDefaultPort && uri.Port != 443) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        return IsAllowedHost(uri.Host);
    }

    /// <summary>URL absolue en http ou https, sans identifiants.</summary>
    public static bool IsExternalWebUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>Hôtes hors plateforme autorisés en plus.</summary>
    public static readonly IReadOnlySet<string> ExtraHosts = new HashSet<string> { "admin-preview.example" };

    /// <summary>Préfixes d'écran acceptés en tête de chemin, le slug vient après :
    /// <c>/pos/{slug}</c>, <c>/kiosk/{slug}</c>, <c>/kds/{slug}</c> ou <c>/r/{slug}</c>.</summary>
    private static readonly HashSet<string> ScreenPrefixes = new() { "pos", "kiosk", "kds", "r" };

    public sealed record Target(string Host, string Slug)
    {
        /// <summary>L'adresse navigable d'un type d'appareil pour cette cible.</summary>
        public string Url(DeviceType type) => $"https://{Host}{type.Path(Slug)}";
    }

    /// <summary>Extrait l'hôte et le slug d'une saisie libre : URL complète, hôte suivi d'un chemin,
    /// ou slug seul (rattaché au domaine de la plateforme). Le slug vient du chemin
    /// (<c>/{écran}/{slug}</c> ou <c>/{slug}</c>) ou, à défaut, du sous-domaine. Saisie non reconnue
    /// ou hôte non autorisé : null.</summary>
    public static Target? Parse(string? input)
    {
        var s = (input ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return null;
        if (s.StartsWith("https://", StringComparison.Ordinal)) s = s["https://".Length..];
        else if (s.StartsWith("http://", StringComparison.Ordinal)) s = s["http://".Length..];

        // The fragment is cut first, so a '?' or '/' inside it is ignored. The host is whatever
        // precedes the first '/'.
        var noFragment = Before(s, '#');
        var noQuery = Before(noFragment, '?');
        var host = Before(noQuery, '/').TrimEnd('.');
        var slashIdx = noQuery.IndexOf('/');
        var path = slashIdx >= 0 ? noQuery[(slashIdx + 1)..] : "";
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // A single word with no dot and no path is a bare slug: "chez-paul" gives host
        // "chez-paul.dorvivo.fr" and slug "chez-paul".
        if (!host.Contains('.') && segments.Length == 0)
        {
            return IsValidSlug(host) ? new Target($"{host}.{PlatformDomain}", host) : null;
        }
        // HostRe rejects ':' and '@', so inputs carrying a port or credentials return null.
        if (!HostRe().IsMatch(host) || !IsAllowedHost(host)) return null;

        // "/pos/chez-paul" gives "chez-paul" and later segments are ignored. A lone "/pos" gives
        // null here and falls back to the subdomain.
        var fromScreen = segments.Length >= 2 && ScreenPrefixes.Contains(segments[0]) ? segments[1]
            : segments.Length == 1 && !ScreenPrefixes.Contains(segments[0]) ? segments[0] : null;
        string? fromHost = null;
        if (host.EndsWith($".{PlatformDomain}", StringComparison.Ordinal))
        {
            // "chez-paul.dorvivo.fr" gives "chez-paul". Deeper names such as "a.b.dorvivo.fr" give
            // no slug from the host.
            var sub = host[..^(PlatformDomain.Length + 1)];
            if (!sub.Contains('.') && !ReservedSubdomains.Contains(sub)) fromHost = sub;
        }
        // A slug found in the path takes precedence over the subdomain.
        fromScreen ??= fromHost;
        return fromScreen is { } slug && IsValidSlug(slug) ? new Target(host, slug) : null;
    }

    public static string? Build(DeviceType type, string address) => Parse(address)?.Url(type);

    /// <summary>Ce qui précède le premier séparateur, ou la chaîne entière quand il ne s'y trouve pas.</summary>
    private static string Before(string s, char c)
    {
        var i = s.IndexOf(c);
        return i >= 0 ? s[..i] : s;
    }

    /// <summary>Sous-domaines de la plateforme qui ne sont pas des restaurants.</summary>
    private static readonly HashSet<string> ReservedSubdomains = new() { "www", "admin", "api", "app" };
}
