/*
 * Wraps SimpleJSON to build reply strings and to read typed values out of parsed request nodes.
 * Every reply has a "command" key plus either "data" (with an optional "warnings" array) or
 * "error". The getters return null or the caller's default when the node is null, the key is
 * absent, or the value has a different JSON type, so a mistyped field is never coerced.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace UniversalMod.Shared
{
    internal static class JsonHelper
    {
        internal static JSONNode Parse(string json) => SimpleJSON.JSON.Parse(json);

        /// <summary>
        /// The "warnings" key is added only when the list has at least one entry, so a null or
        /// empty list yields just {"command":...,"data":...}.
        /// </summary>
        internal static string BuildResponse(string command, JSONNode data, List<string> warnings = null)
        {
            var root = new JSONObject();
            root["command"] = command;
            root["data"] = data;
            if (warnings != null && warnings.Count > 0)
            {
                var arr = new JSONArray();
                foreach (var w in warnings) arr.Add(w);
                root["warnings"] = arr;
            }
            return root.ToString();
        }

        internal static string BuildError(string command, string error)
        {
            var root = new JSONObject();
            root["command"] = command;
            root["error"] = error;
            return root.ToString();
        }

        /// <summary>
        /// A number stored under the key, such as 5, gives null rather than "5", because the value
        /// must be a JSON string.
        /// </summary>
        internal static string GetString(JSONNode node, string key) =>
            node != null && node.HasKey(key) && node[key].IsString ? node[key].Value : null;

        /// <summary>
        /// Only JSON numbers are converted with AsInt; a string "5" gives defaultValue.
        /// </summary>
        internal static int GetInt(JSONNode node, string key, int defaultValue = 0) =>
            node != null && node.HasKey(key) && node[key].IsNumber ? node[key].AsInt : defaultValue;

        internal static bool GetBool(JSONNode node, string key, bool defaultValue = false) =>
            node != null && node.HasKey(key) && node[key].IsBoolean ? node[key].AsBool : defaultValue;

        internal static JSONNode GetObject(JSONNode node, string key) =>
            node != null && node.HasKey(key) && node[key].IsObject ? node[key] : null;

        internal static JSONArray GetArray(JSONNode node, string key) =>
            node != null && node.HasKey(key) && node[key].IsArray ? node[key].AsArray : null;

        /// <summary>
        /// Gives null when the key is missing or is not an array, but an empty list for an empty
        /// array; non-string elements are skipped, so ["a",1,"b"] gives ["a","b"].
        /// </summary>
        internal static List<string> GetStringList(JSONNode node, string key)
        {
            var arr = GetArray(node, key);
            if (arr == null) return null;
            var result = new List<string>();
            for (int i = 0; i < arr.Count; i++)
                if (arr[i].IsString) result.Add(arr[i].Value);
            return result;
        }
    }
}
