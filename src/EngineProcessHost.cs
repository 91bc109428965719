/*
 * Keeps only the newest characters read from a text stream, appending under a lock so ToString can
 * snapshot them from another thread mid-drain, and defines the engine response timeout error.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Interchanger.Windows;

internal sealed class BoundedTextTail {
    private readonly object gate = new();
    private readonly StringBuilder text = new();
    private int capacity;

    public BoundedTextTail(int capacity) {
        this.capacity = capacity;
    }

    /// <summary>
    /// Reads 4096-character chunks until ReadAsync returns zero at end of stream.
    /// </summary>
    internal async Task DrainAsync(StreamReader reader) {
        var buffer = new char[4096];
        while (true) {
            var read = await reader.ReadAsync(buffer, 0, buffer.Length);
            if (read == 0) {
                return;
            }
            lock (gate) {
                text.Append(buffer, 0, read);
                if (text.Length > capacity) {
                    // Drops the oldest characters; with capacity 10 and length 14, the first 4 go.
                    text.Remove(0, text.Length - capacity);
                }
            }
        }
    }

    public override string ToString() {
        lock (gate) {
            return text.ToString();
        }
    }
}

internal sealed class EngineConnectionTimeoutException: TimeoutException {
    /// <summary>
    /// Seconds show with at most one decimal: 2.5 stays 2.5, and 30.0 becomes 30.
    /// </summary>
    public EngineConnectionTimeoutException(TimeSpan timeout): base(
        $"The internal engine did not respond within {timeout.TotalSeconds:0.#} seconds.") {
    }
}
