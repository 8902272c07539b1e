/*
 * Holds the request and response shapes passed between the server and the service. The request
 * normalizes its inputs when it is built, and the response carries its status, headers, body and
 * close flag to the writer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dorvivo.Core.Bridge;

/// <summary>
/// Requête HTTP minimale lue par le serveur.
/// </summary>
public sealed class BridgeRequest
{
    public BridgeRequest(string method, string target,
        IDictionary<string, string>? headers = null, byte[]? body = null)
    {
        Method = method.ToUpperInvariant();
        Target = target;
        // Headers are copied into a new case-insensitive dictionary, so later changes to the
        // passed-in one do not show here.
        Headers = new(headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        Body = body ?? Array.Empty<byte>();
    }

    public string Method { get; }
    public string Target { get; }
    public Dictionary<string, string> Headers { get; }
    public byte[] Body { get; }
    /// <summary>
    /// The query string is dropped: "/status?x=1" gives "/status".
    /// </summary>
    public string Path => Target.Split('?', 2)[0];
    public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
}

public sealed class BridgeResponse
{
    /// <summary>
    /// A list keeps header order and lets a name appear twice. Header returns the first match, or
    /// null.
    /// </summary>
    public List<KeyValuePair<string, string>> Headers { get; } = new();
    public byte[] Body { get; init; } = Array.Empty<byte>();
    public int Status { get; init; }

    /// <summary>true = la connexion doit être fermée après cette réponse.</summary>
    public bool Close { get; init; }

    public string? Header(string name) =>
        Headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// The body is parsed on each access. The result is null for an empty body or for JSON that is
    /// not an object.
    /// </summary>
    public JsonObject? JsonBody => Body.Length == 0
        ? null
        : JsonNode.Parse(Body) as JsonObject;
}
