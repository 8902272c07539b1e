/*
 * Serves the bridge over plain HTTP/1.x on the loopback interface. An accept loop hands each TCP
 * connection to its own task, which reads requests one after another, passes each to the
 * BridgeService and writes the response back. Start must be called before any client is served.
 * Dispose cancels the shared token source, which ends the accept loop and the read loops of open
 * connections. A per-connection byte buffer carries bytes read past one request into the next, so
 * pipelined requests on a kept-alive connection are kept. Malformed requests get a 400 and service
 * exceptions get a 500; both close the connection.
 */
using System.Net;
using System.Net.Sockets;

namespace Dorvivo.Core.Bridge;

/// <summary>
/// Serveur HTTP minimal en TCP brut : le protocole du pont est volontairement simple
/// (Content-Length uniquement, pas de chunked).
/// </summary>
public sealed class BridgeServer : IDisposable
{
    private readonly BridgeService _service;
    private readonly TcpListener _listener;
    /// <summary>
    /// Shared by the accept loop, every connection loop and every write, so cancelling it in
    /// Dispose stops them all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Délai maximal de lecture d'une requête d'un client.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Once the unparsed buffer holds more than 32768 bytes without a blank line, the request is
    /// rejected. The check runs before each read, so the buffer can grow up to one 8192-byte chunk
    /// past this limit.
    /// </summary>
    private const int MaxHeaderBytes = 32 * 1024;

    public BridgeServer(BridgeService service, int port)
    {
        _service = service;
        // Binding to the loopback address means only local processes can connect. With port 0 the
        // system picks a free port, and Port reports it once the listener has started.
        _listener = new TcpListener(IPAddress.Loopback, port);
        // Sous Windows, empêche une autre application de squatter le port du pont.
        _listener.ExclusiveAddressUse = OperatingSystem.IsWindows();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public event Action<string>? Log;

    public void Start()
    {
        // Allows a backlog of 32 pending connections. The accept loop is not awaited, so Start
        // returns at once.
        _listener.Start(32);
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or disposal of the listener ends the loop. A socket error on one accept
            // is logged, and the loop keeps accepting.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e) { Log?.Invoke($"Pont : connexion refusée ({e.Message})"); continue; }
            // Each client is served on the thread pool, so a slow client does not hold up
            // accepting the next one.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            // Lives for the whole connection, because ReadRequest may leave the start of the next
            // request in it.
            var buffer = new List<byte>(4096);
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    // A fresh linked source is made for each request, so the 15-second limit
                    // covers reading one whole request and a server-wide cancel still aborts it.
                    // The write that follows uses only the server token.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    cts.CancelAfter(IdleTimeout);
                    var parsed = await ReadRequest(stream, buffer, cts.Token);
                    if (parsed is null) break; // flux clos proprement

                    var p = parsed.Value;
                    BridgeResponse res;
                    if (p.Error is not null)
                    {
                        // Parse errors always close the connection, since the bytes left in the
                        // buffer may not start a new request.
                        res = new BridgeResponse { Status = 400, Close = true,
                            Body = System.Text.Encoding.UTF8.GetBytes(
                                "{\"ok\": false, \"error\": \"BAD_REQUEST\", \"message\": \"" + p.Error + "\"}") };
                        res.Headers.Add(new("Content-Type", "application/json; charset=utf-8"));
                        res.Headers.Add(new("Content-Length", res.Body.Length.ToString()));
                        res.Headers.Add(new("Connection", "close"));
                    }
                    else
                    {
                        // Any exception from the service becomes a 500 and the full exception is
                        // logged; the client sees only the INTERNAL code.
                        try { res = _service.Handle(p.Request); }
                        catch (Exception e)
                        {
                            Log?.Invoke("Pont : erreur interne " + e);
                            res = new BridgeResponse { Status = 500, Close = true,
                                Body = System.Text.Encoding.UTF8.GetBytes("{\"ok\": false, \"error\": \"INTERNAL\"}") };
                            res.Headers.Add(new("Content-Type", "application/json; charset=utf-8"));
                            res.Headers.Add(new("Content-Length", res.Body.Length.ToString()));
                            res.Headers.Add(new("Connection", "close"));
                        }
                    }

                    // If either the response or the request asks for close, the loop ends after
                    // this response is written.
                    var close = res.Close || p.Close;
                    await Write(stream, res, close, _cts.Token);
                    if (close) break;
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or SocketException or ObjectDisposedException)
            {
                // client parti en plein milieu : sans intérêt
            }
        }
    }

    /// <summary>Lit une requête complète ; null si le client a fermé le flux avant la requête.</summary>
    private static async Task<Parsed?> ReadRequest(NetworkStream stream, List<byte> buffer, CancellationToken ct)
    {
        var chunk = new byte[8192];
        int headerEnd;
        // The whole buffer is searched again after every read, so headers that arrive in several
        // pieces are still found.
        while ((headerEnd = IndexOfHeaderEnd(buffer)) < 0)
        {
            if (buffer.Count > MaxHeaderBytes)
                return new Parsed(null, true, "en-têtes trop volumineux");
            int n = await stream.ReadAsync(chunk, ct);
            // Zero bytes means the peer closed. A close in the middle of a request is treated the
            // same as a clean close.
            if (n == 0) return null;
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
        }

        // Headers are decoded as Latin-1 so that each byte maps to one char. The four CRLFCRLF
        // bytes are then dropped, leaving only body bytes and any later data in the buffer.
        var head = System.Text.Encoding.Latin1.GetString(buffer.GetRange(0, headerEnd).ToArray());
        buffer.RemoveRange(0, headerEnd + 4);
        var lines = head.Split("\r\n");
        // The request line must split into exactly three parts, e.g. "POST /api HTTP/1.1", and the
        // version must begin with "HTTP/1.".
        var parts = lines[0].Split(' ');
        if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return new Parsed(null, true, "ligne de requête invalide");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are ignored. A repeated header keeps
            // its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        // Le pont ne reçoit que de petits JSON -> Content-Length suffit.
        if (headers.ContainsKey("Transfer-Encoding"))
            return new Parsed(null, true, "Content-Length attendu");
        // Without a Content-Length header the body length stays 0, as for a GET.
        int length = 0;
        if (headers.TryGetValue("Content-Length", out var cl) &&
            (!int.TryParse(cl, out length) || length < 0))
            return new Parsed(null, true, "Content-Length invalide");
        if (length > BridgeService.MaxBody)
            return new Parsed(null, true, "requête trop volumineuse");

        // Waits until the whole body is buffered. Extra bytes stay in the buffer for the next
        // request.
        while (buffer.Count < length)
        {
            int n = await stream.ReadAsync(chunk, ct);
            if (n == 0) return null;
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
        }

        var body = buffer.GetRange(0, length).ToArray();
        buffer.RemoveRange(0, length);

        var connection = headers.GetValueOrDefault("Connection", "");
        // An HTTP/1.0 request closes unless it sends keep-alive. An HTTP/1.1 request stays open
        // unless it sends close.
        bool close = parts[2] == "HTTP/1.0"
            ? !connection.Equals("keep-alive", StringComparison.OrdinalIgnoreCase)
            : connection.Equals("close", StringComparison.OrdinalIgnoreCase);
        return new Parsed(new BridgeRequest(parts[0], parts[1], headers, body), close, null);
    }

    private static int IndexOfHeaderEnd(List<byte> b)
    {
        // Returns the index of the first CR in CRLFCRLF, or -1. For "GET / HTTP/1.1\r\n\r\n" it
        // returns 14.
        for (int i = 0; i + 3 < b.Count; i++)
            if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
        return -1;
    }

    private readonly record struct Parsed(BridgeRequest? Request, bool Close, string? Error);

    /// <summary>
    /// Status codes not listed here get the reason phrase "Status".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized",
        403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed",
        500 => "Internal Server Error", 502 => "Bad Gateway", 503 => "Service Unavailable",
        _ => "Status",
    };

    private static async Task Write(NetworkStream stream, BridgeResponse res, bool close, CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        // Always answers as HTTP/1.1, whatever version the request used. Response headers are
        // written in list order.
        sb.Append("HTTP/1.1 ").Append(res.Status).Append(' ').Append(Reason(res.Status)).Append("\r\n");
        sb.Append("Server: DorvivoBridge/").Append(BridgeService.Version).Append(" (Windows)\r\n");
        sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
        foreach (var (k, v) in res.Headers) sb.Append(k).Append(": ").Append(v).Append("\r\n");
        // Connection: close is added only when the response has not set a Connection header
        // itself, so the error responses above do not carry it twice.
        if (close && res.Header("Connection") is null) sb.Append("Connection: close\r\n");
        sb.Append("\r\n");
        await stream.WriteAsync(System.Text.Encoding.Latin1.GetBytes(sb.ToString()), ct);
        // The body is written separately after the header block. No Content-Length is added here,
        // so the response must carry it in its own headers.
        if (res.Body.Length > 0) await stream.WriteAsync(res.Body, ct);
        await stream.FlushAsync(ct);
    }

    public void Dispose()
    {
        // Cancel runs first so the loops see it, and stopping the listener then releases a pending
        // accept.
        _cts.Cancel();
        try { _listener.Stop(); } catch (SocketException) { /* déjà arrêté */ }
        _cts.Dispose();
    }
}
