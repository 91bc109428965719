/*
 * Immutable records carry support reports, drafts, tokens and messages, plus small helpers that
 * derive display text and draft fields. SupportConversionContext.FromDetails reads an optional
 * JSON details value, and SupportDraft.ForConversionFailure turns that context into a pre-filled
 * draft. Missing or non-string JSON values become null rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Interchanger.Windows.Support;

internal sealed record SupportReportDetail(string PublicId, string? Title, string? Category, string? Description,
    string? WhatHappened, DateTimeOffset CreatedAt, SupportDirection? Direction, string? AppVersion, int Build,
    string? Channel, string? UserStatus, bool Unread, DateTimeOffset LastActivityAt,
    IReadOnlyList<SupportMessage> Messages)
{
    /// <summary>
    /// Description takes priority; the result is null only when both Description and WhatHappened
    /// are null.
    /// </summary>
    public string? BodyText => Description ?? WhatHappened;
    /// <summary>
    /// For example, a Direction of ("csv", "json") yields "CSV → JSON", while a null Direction
    /// yields the fixed label.
    /// </summary>
    public string DirectionText => Direction is null ? "Not format-specific" : $"{Direction.Source.ToUpperInvariant()} → {Direction.Target.ToUpperInvariant()}";
}

internal sealed record SupportReadResponse(bool Unread);
internal sealed record SupportDeleteResponse(bool DeletionScheduled);

/// <summary>
/// The linked bug and conversion context default to null, so an ordinary draft needs only the seven
/// text fields. A failure draft's summary gains " (code)" only when the context carries an error
/// code.
/// </summary>
internal sealed record SupportDraft(string Summary, string WhatHappened, string Expected, string Steps, string Category,
    string Source, string Target, string? LinkedBugPublicId = null, SupportConversionContext? Conversion = null)
{
    /// <summary>The report of a failed conversion, pre-filled from what the engine said.</summary>
    internal static SupportDraft ForConversionFailure(SupportConversionContext? context, string source, string target, string failureText) => new(
        $"{source.ToUpperInvariant()} → {target.ToUpperInvariant()} conversion failed" + (context?.ErrorCode is { } code ? $" ({code})" : ""),
        context?.ErrorTextSafe ?? failureText,
        "The session converts.",
        $"Convert a {source.ToUpperInvariant()} session to {target.ToUpperInvariant()}.",
        "conversion", source, target, null, context);
}

internal sealed record SupportConversionContext(string AttemptUuid, string? ErrorCode, string? ErrorTextSafe, string? DiagnosticLogPath)
{
    /// <summary>
    /// The attempt id is kept as given, and each remaining field is looked up in details
    /// independently.
    /// </summary>
    internal static SupportConversionContext FromDetails(string attemptUuid, JsonElement? details) => new(
        attemptUuid,
        Property(details, "errorCode"),
        Property(details, "errorTextSafe"),
        Property(details, "diagnosticLogPath"));

    /// <summary>
    /// This returns null when details is absent, is not an object, lacks the key, or holds a
    /// non-string value such as a number.
    /// </summary>
    private static string? Property(JsonElement? details, string key) =>
        details is { ValueKind: JsonValueKind.Object } element &&
        element.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

internal sealed record SupportToken(string Token, string Scope, string IdentityId, DateTimeOffset ExpiresAt);

internal sealed record SupportDirection(string Source, string Target);

internal sealed record SupportMessage(string Author, string Body, DateTimeOffset CreatedAt);
