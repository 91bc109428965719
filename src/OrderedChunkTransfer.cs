/*
 * Accumulates the base64 chunks of one payload, in order, into a buffer shared with subclasses.
 * Subclasses read the buffer only after IsComplete matches the chunk and byte totals against the
 * completion metadata.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Interchanger.Windows;

internal abstract class OrderedChunkTransfer {
  protected readonly MemoryStream bytes = new();
  protected int received;
  int? expected;

  internal void Append(JsonElement payload) {
    var index = payload.GetProperty("index").GetInt32();
    var count = payload.GetProperty("count").GetInt32();
    // Each index must equal the number of chunks already received, and every chunk must repeat the
    // first chunk's count. For example, a count of 3 accepts only indices 0, 1 and 2, in that
    // order.
    if (index != received || count <= 0 || index >= count || expected is { } value && count != value) {
      throw new InvalidDataException("Invalid chunk order.");
    }
    var data = Convert.FromBase64String(payload.GetProperty("data").GetString() ?? throw new InvalidDataException("Missing chunk."));
    // Each decoded chunk must hold 1 to 524288 bytes. State changes only after every check passes.
    if (data.Length > 524288 || data.Length == 0) throw new InvalidDataException("Invalid chunk size.");
    expected = count;
    bytes.Write(data);
    received++;
  }

  protected bool IsComplete(JsonElement metadata) =>
    metadata.GetProperty("encoding").GetString() == "base64-json"
    && expected is { } count
    && received == count
    && metadata.GetProperty("chunkCount").GetInt32() == received
    && metadata.GetProperty("byteCount").GetInt64() == bytes.Length;
}
