/*
 * Contract for a disposable hardware wall connection that sends named JSON operations and fetches
 * channel preview bytes.
 */
using System.Text.Json.Nodes;

namespace SelraRo.Client.Services;

public interface IHardwareWallClient : IDisposable
{
    Task<JsonNode> SendAsync(long? id, string operation, object? arguments, CancellationToken ct);
    Task<byte[]> PreviewAsync(long id, int channel, CancellationToken ct);
}
