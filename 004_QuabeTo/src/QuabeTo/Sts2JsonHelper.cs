/*
 * Turns JSON text into an object, builds reply strings that carry a command name plus either data
 * or an error, and reads typed fields null-safely.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using MegaCrit.Sts2.Core.Logging;

namespace QuabeTo;

internal static class Sts2JsonHelper
{
    internal static JsonObject ParseObject(string json)
    {
        var node = JsonNode.Parse(json);
        // Roots that are arrays, scalars or JSON null are rejected, so callers can always index
        // the result by key.
        if (node is not JsonObject obj) throw new InvalidOperationException("JSON 根节点不是对象");
        return obj;
    }

    internal static string BuildResponse(string command, JsonObject data)
    {
        var obj = new JsonObject { ["command"] = command, ["data"] = data };
        return obj.ToJsonString();
    }

    internal static string BuildError(string command, string error)
    {
        var obj = new JsonObject { ["command"] = command, ["error"] = error };
        return obj.ToJsonString();
    }

    internal static string? GetString(JsonObject? obj, string key) => obj?[key]?.GetValue<string>();
    /// <summary>
    /// A missing key or null object gives defaultValue; a non-integer value throws instead.
    /// </summary>
    internal static int GetInt(JsonObject? obj, string key, int defaultValue = 0) => obj?[key]?.GetValue<int>() ?? defaultValue;
    internal static JsonObject? GetObject(JsonObject? obj, string key) => obj?[key] as JsonObject;
    internal static JsonArray? GetArray(JsonObject? obj, string key) => obj?[key] as JsonArray;
}
