using System.Collections.Generic;
using UnityEngine;

namespace LanneTec
{
    /// <summary>
    /// Remembers the GameObject and component found for a selector, until the GameObject is
    /// destroyed.
    /// </summary>
    internal sealed class ObjectCache
    {
        private readonly Dictionary<string, KeyValuePair<GameObject, Component>> _entries = new Dictionary<string, KeyValuePair<GameObject, Component>>();

        internal static string BuildSelectorKey(string assembly, string gameObjectName, string componentName) =>
            (assembly ?? "") + "|" + gameObjectName + "|" + componentName;

        /// <summary>
        /// A hit needs both objects still alive; a dead entry is dropped, and the warnings say why.
        /// </summary>
        internal bool TryGet(string key, out GameObject go, out Component component, out List<string> warnings)
        {
            warnings = new List<string>();
            go = null;
            component = null;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry)) return false;
                if (entry.Key == null || entry.Value == null)
                {
                    _entries.Remove(key);
                    warnings.Add("缓存的对象已销毁: " + key);
                    return false;
                }
                go = entry.Key;
                component = entry.Value;
                return true;
            }
        }

        internal void Set(string key, GameObject go, Component component)
        {
            lock (_entries) _entries[key] = new KeyValuePair<GameObject, Component>(go, component);
        }
    }
}
