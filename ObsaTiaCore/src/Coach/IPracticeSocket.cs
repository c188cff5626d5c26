/*
 * Abstracts a text-message socket for practice sessions: connect to a URI, send and receive text,
 * read the close status and description, then close and dispose.
 */
using System.Text.Json;
using ObsaTia.Core.Api;

namespace ObsaTia.Core.Coach;

public interface IPracticeSocket : System.IDisposable
{
    System.Threading.Tasks.Task ConnectAsync(System.Uri uri, System.Threading.CancellationToken ct);
    System.Threading.Tasks.Task SendAsync(string text, System.Threading.CancellationToken ct);
    System.Threading.Tasks.Task<string?> ReceiveAsync(System.Threading.CancellationToken ct);
    int? CloseStatus { get; }
    string? CloseDescription { get; }
    System.Threading.Tasks.Task CloseAsync(System.Threading.CancellationToken ct);
}
