using System.Text.Json.Nodes;

namespace Dorvivo.Core.Bridge;

/// <summary>Lecteur tolérant des nœuds JSON du contrat.</summary>
public static class Json
{
    /// <summary>Texte du nœud JSON.</summary>
    public static string Str(JsonNode? n) => BridgeConfig.Str(n);

    /// <summary>
    /// Delegates to BridgeConfig, so bridge messages and configuration read integers by one shared
    /// rule; the fallback is passed through unchanged.
    /// </summary>
    public static int Int(JsonNode? n, int fallback) => BridgeConfig.Int(n, fallback);

    /// <summary>Semblable en PHP : "", 0, false, null, tableau/objet vide = faux.</summary>
    public static bool Truthy(JsonNode? n) => n switch
    {
        null => false,
        JsonArray a => a.Count > 0,
        JsonObject o => o.Count > 0,
        JsonValue v => v.TryGetValue<bool>(out var b) ? b
                       : v.TryGetValue<string>(out var s) ? s.Length > 0
                       : !v.TryGetValue<double>(out var d) || d != 0,
        _ => true,
    };
}
