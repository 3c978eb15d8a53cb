/*
 * Sends video-wall requests over HTTP or HTTPS to the host of the current server connection, with
 * the connection's media token as a bearer token. Request builds each message and throws when
 * media is not ready or the endpoint is not an absolute URI. SendAsync lists walls with a GET when
 * no id is given and otherwise posts a command, returning the parsed JSON body or throwing with
 * the server's error text. PreviewAsync returns the raw bytes of one channel's preview.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public sealed class HardwareWallClient : IHardwareWallClient, IDisposable
{
    private ServerConnection _connection;
    private readonly HttpClient http;

    public HardwareWallClient(ServerConnection connection)
    {
        _connection = connection;
        // Each request has 90 s overall, with 5 s to connect; pooled connections are replaced
        // after three minutes.
        http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(3)
        }) { Timeout = TimeSpan.FromSeconds(90) };
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        if (!_connection.IsMediaReady
            || !Uri.TryCreate(_connection.ConnectedEndpoint, UriKind.Absolute, out var endpoint))
            throw new InvalidOperationException("Нет подключения к серверу SelraRo.");
        // WebSocket control is ws/wss, but the wall command API lives on
        // the same host over HTTP/HTTPS.
        var builder = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == "wss" ? "https" : "http",
            Path = path,
            Query = "",
            Fragment = ""
        };
        return new HttpRequestMessage(method, builder.Uri)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _connection.MediaToken) }
        };
    }

    public async Task<JsonNode?> SendAsync(
        long? id,
        string? operation,
        object? arguments,
        CancellationToken ct)
    {
        using var msg = Request(
            id is null ? HttpMethod.Get : HttpMethod.Post,
            id is null ? "/api/video-walls" : $"/api/video-walls/{id}/command");
        // With an id but no operation, the POST goes out with no body.
        if (id is not null && operation is not null)
            msg.Content = JsonContent.Create(
                new VideoWallCommand(
                    operation,
                    JsonSerializer.SerializeToNode(
                        arguments ?? new { },
                        FlightProtocol.Json)!.AsObject()),
                options: FlightProtocol.Json);

        using var response = await http.SendAsync(msg, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonNode? result = null;
        // A body that is not JSON is an error only on success; a failing response with, for
        // example, an HTML body falls back to the status-code message.
        try { result = JsonNode.Parse(text); }
        catch (JsonException) { if (response.IsSuccessStatusCode) throw new HttpRequestException("Сервер вернул некорректный ответ видеостены."); }
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(result?["error"]?.ToString()
                                                ?? $"Ошибка сервера: {(int)response.StatusCode}");
        // A body of JSON null yields an empty object rather than null.
        return result ?? new JsonObject();
    }

    public async Task<byte[]> PreviewAsync(long id, int channel, CancellationToken ct)
    {
        using var msg = Request(HttpMethod.Get, $"/api/video-walls/{id}/preview/{channel}");
        using var response = await http.SendAsync(msg, ct);
        // No error body is read here; a non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public void Dispose() => http.Dispose();
}
