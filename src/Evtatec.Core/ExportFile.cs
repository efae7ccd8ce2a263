/*
 * Turns export JSON into an AccountExport using the shared options. It returns true only when
 * parsing gives a non-null export whose Events list is set, and the output is null whenever it
 * returns false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Evtatec.Core.Contracts;

namespace Evtatec.Core;

/// <summary>
/// Reading the export file is the same in every client.
/// </summary>
public static class ExportFile
{
    /// <summary>
    /// One options instance is built once and reused by every call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = EvtatecJson.CreateOptions();

    public static bool TryRead(string json, [NotNullWhen(true)] out AccountExport? export)
    {
        export = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            export = JsonSerializer.Deserialize<AccountExport>(json, Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return false;
        }

        // A JSON literal null produces a null export. A document without events is also rejected,
        // so callers can rely on Events being present.
        if (export?.Events is null)
        {
            export = null;
            return false;
        }

        return true;
    }
}
