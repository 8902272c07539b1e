// Stand-in (Core's net48 leg only, Mono): bodies of the [GeneratedRegex] partial methods, which
// the .NET 7+ source generator writes on net8.0.
using System.Text.RegularExpressions;

namespace Dorvivo.Core
{
    public static partial class PinHasher
    {
        private static partial Regex PinRe() => new(@"^[0-9]{4,8}$");
    }

    public static partial class DorvivoUrls
    {
        private static partial Regex SlugRe() => new(@"^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$");
        private static partial Regex HostRe() => new(@"^[a-z0-9.-]+$");
    }
}

namespace Dorvivo.Core.Bridge
{
    public static partial class CorsPolicy
    {
        private static partial Regex DorvivoOrigin() => new(@"^https://([a-z0-9-]+\.)*dorvivo\.fr$");
        private static partial Regex LocalOrigin() => new(@"^http://(localhost|127\.0\.0\.1)(:\d{1,5})?$");
    }

    public sealed partial class Hardware
    {
        private static partial Regex ComRe() => new(@"^COM\d+$", RegexOptions.IgnoreCase);
    }
}
