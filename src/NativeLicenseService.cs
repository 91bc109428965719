/*
 * Declares the records and enum that carry license outcomes and broker session bootstrap data. The
 * JSON attributes fix the wire names of the bootstrap fields.
 */
using System.Text.Json.Serialization;

namespace Interchanger.Windows;

internal sealed record NativeLicenseResult(NativeLicenseState State, bool ServiceUnavailable = false,
    string? Message = null, string? MaskedKey = null);

internal sealed record NativeBrokerBootstrap(
    [property: JsonPropertyName("sessionID")] string SessionID,
    [property: JsonPropertyName("brokerPublicKey")] string BrokerPublicKey);

internal enum NativeLicenseState
{
    Trial,
    Paid,
    Unavailable,
    Locked
}
