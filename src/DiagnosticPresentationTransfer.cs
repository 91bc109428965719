/*
 * Reassembles a chunked presentation plan once its completion metadata arrives. It then
 * deserializes the plan with camel-case property names and rejects plans with null nested
 * collections or negative counts.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Interchanger.Windows;

internal sealed class DiagnosticPresentationTransfer : OrderedChunkTransfer {
  internal DiagnosticPresentationPlan? Finish(JsonElement? details) {
    // Missing presentation metadata is accepted only when no chunk was appended. Chunks that
    // arrive without a completion entry are an error.
    if (details is not { ValueKind: JsonValueKind.Object } element || !element.TryGetProperty("presentation", out var metadata)) {
      if (received != 0) throw new InvalidDataException("Missing presentation completion.");
      return null;
    }
    if (!IsComplete(metadata)) throw new InvalidDataException("Incomplete presentation transfer.");
    var data = bytes.ToArray();
    var plan = JsonSerializer.Deserialize<DiagnosticPresentationPlan>(
      data,
      new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
      ?? throw new InvalidDataException("Missing presentation plan.");
    // Checks every level from sections down to each problem's rows. A single null collection or
    // negative count rejects the whole plan.
    if (
      plan.Sections == null
      || plan.ErrorCount < 0
      || plan.Sections.Any(section =>
        section.Categories == null
        || section.Categories.Any(category =>
          category.Problems == null
          || category.Count < 0
          || category.Problems.Any(problem => problem.Rows == null)))
    ) throw new InvalidDataException("Invalid presentation plan.");
    return plan;
  }
}
