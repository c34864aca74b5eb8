using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SydeLin
{
    /// <summary>
    /// GameObject selector, a plain name or RegExpFullPath(pattern), read by reflection alone so
    /// that IL2CPP wrapper objects work the same as managed ones.
    /// </summary>
    internal static class GameObjectFinder
    {
        private static readonly Regex FuncPattern = new Regex(@"^(.*?)\((.*)\)$", RegexOptions.Singleline);

        /// <summary>
        /// The instance's gameObject, or null when it has none or reading it throws.
        /// </summary>
        internal static object TryGetComponentGameObject(object instance) =>
            instance == null ? null : ReadProperty(instance, "gameObject");

        internal static bool Matches(object go, string expr)
        {
            if (go == null) return false;

            var match = FuncPattern.Match(expr);
            // Only RegExpFullPath is a function; a clone's "Enemy(Clone)" is a plain name.
            if (match.Success && match.Groups[1].Value == "RegExpFullPath")
            {
                return Regex.IsMatch(GetHierarchyPath(go), match.Groups[2].Value);
            }

            return ReadProperty(go, "name") as string == expr;
        }

        /// <summary>
        /// Names from the root down, joined with "/", for example "Canvas/Panel/Button".
        /// </summary>
        internal static string GetHierarchyPath(object go)
        {
            var parts = new List<string>();
            for (object t = ReadProperty(go, "transform"); t != null; t = ReadProperty(t, "parent"))
            {
                parts.Add(ReadProperty(t, "name") as string);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static object ReadProperty(object target, string name)
        {
            try { return target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target); }
            catch { return null; }
        }
    }
}
