/*
 * Shared System.Text.Json settings: case-insensitive names when reading, indented output, relaxed
 * escaping, and NaN or Infinity allowed as named number literals.
 */
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace WorkUserPartFitSimulation;

internal static class JsonOptions
{
    public static readonly System.Text.Json.JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}
