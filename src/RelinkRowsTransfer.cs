/*
 * Reassembles a chunked JSON array of relink rows and inserts it into the details object under the
 * field that the metadata names, dropping the relinkRows entry. Details without relinkRows pass
 * through unchanged if nothing was received.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Interchanger.Windows;

internal sealed class RelinkRowsTransfer : OrderedChunkTransfer {
  internal JsonElement? Finish(JsonElement? details) {
    if (details is not { ValueKind: JsonValueKind.Object } element || !element.TryGetProperty("relinkRows", out var metadata)) {
      if (received != 0) throw new InvalidDataException("Missing relink rows completion.");
      return details;
    }
    if (!IsComplete(metadata)) throw new InvalidDataException("Incomplete relink rows transfer.");
    var field = metadata.GetProperty("field").GetString();
    // The target field must be missingMedia or items and must not already exist in details, so the
    // rows never overwrite an existing value.
    if (field is not ("missingMedia" or "items") || element.TryGetProperty(field, out _)) {
      throw new InvalidDataException("Invalid relink rows field.");
    }
    JsonDocument document;
    try {
      document = JsonDocument.Parse(bytes.ToArray());
    } catch (JsonException ex) {
      throw new InvalidDataException("Invalid relink rows.", ex);
    }
    using (document) {
      var rows = document.RootElement;
      // The parsed array must be exactly as long as the rowCount declared in the metadata.
      if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() != metadata.GetProperty("rowCount").GetInt32()) {
        throw new InvalidDataException("Invalid relink rows count.");
      }
      var replacements = element.EnumerateObject()
        .Where(item => item.Name != "relinkRows")
        .ToDictionary(item => item.Name, item => item.Value);
      replacements[field] = rows;
      // Serializing builds a new element before the using block disposes the parsed document that
      // the rows point into.
      return JsonSerializer.SerializeToElement(replacements);
    }
  }
}
