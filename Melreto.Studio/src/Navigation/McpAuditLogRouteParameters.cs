/*
 * Wraps the audit entry id as route arguments under a single key and reads it back.
 */
using System;
using System.Collections.Generic;

namespace Melreto.Studio.Navigation;

internal static class McpAuditLogRouteParameters
{
    private const string AuditEntryIdKey = "auditEntryId";

    public static IReadOnlyDictionary<string, string> BuildArguments(string? auditEntryId)
        => string.IsNullOrWhiteSpace(auditEntryId)
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [AuditEntryIdKey] = auditEntryId.Trim()
            };

    public static string? GetAuditEntryId(IReadOnlyDictionary<string, string>? arguments)
        => arguments is not null &&
           arguments.TryGetValue(AuditEntryIdKey, out var value) &&
           !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
}
