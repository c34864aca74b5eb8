using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using SimpleJSON;

namespace UniversalMod.Shared
{
    /// <summary>
    /// Reads member paths and turns values into JSON by reflection alone, with no engine type, so
    /// every mod can compile it.
    /// </summary>
    internal static class ObjectSerializer
    {
        private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static bool IsPrimitive(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);

        /// <summary>
        /// Walks a dotted path one field or property at a time, public or not. A missing member, a
        /// null on the way or a getter that throws adds a warning naming the path and gives null.
        /// </summary>
        internal static object ResolveDeepPath(object root, string path, List<string> warnings)
        {
            object current = root;
            foreach (string segment in path.Split('.'))
            {
                if (current == null)
                {
                    warnings.Add($"路径 '{path}' 在 '{segment}' 之前为 null");
                    return null;
                }

                if (!TryReadMember(current, segment, out current, out string error))
                {
                    warnings.Add($"路径 '{path}': {error}");
                    return null;
                }
            }
            return current;
        }

        /// <summary>
        /// Scalars stay scalars (an enum by its name), collections become arrays and other objects
        /// objects of their public fields and properties, down to maxDepth levels; past that an
        /// object is given as its type name.
        /// </summary>
        internal static JSONNode Serialize(object value, int maxDepth, List<string> warnings, string path)
        {
            if (value == null) return JSONNull.CreateOrGet();
            Type type = value.GetType();
            if (IsPrimitive(type))
            {
                if (value is bool b) return new JSONBool(b);
                if (value is string || value is char || type.IsEnum) return new JSONString(value.ToString());
                return new JSONNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }

            if (maxDepth <= 0)
            {
                var stub = new JSONObject();
                stub["__type"] = type.FullName;
                return stub;
            }

            if (value is IEnumerable items)
            {
                var array = new JSONArray();
                int index = 0;
                foreach (object item in items)
                {
                    array.Add(Serialize(item, maxDepth - 1, warnings, $"{path}[{index++}]"));
                }
                return array;
            }

            var obj = new JSONObject();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                obj[field.Name] = Serialize(field.GetValue(value), maxDepth - 1, warnings, path + "." + field.Name);
            }
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
                if (TryReadMember(value, property, out object member, out string error))
                {
                    obj[property.Name] = Serialize(member, maxDepth - 1, warnings, path + "." + property.Name);
                }
                else
                {
                    obj[property.Name] = JSONNull.CreateOrGet();
                    warnings.Add($"路径 '{path}.{property.Name}': {error}");
                }
            }
            return obj;
        }

        private static bool TryReadMember(object target, string name, out object value, out string error)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, AnyMember);
                if (field != null)
                {
                    value = field.GetValue(target);
                    error = null;
                    return true;
                }

                PropertyInfo property = type.GetProperty(name, AnyMember);
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    return TryReadMember(target, property, out value, out error);
                }
            }

            value = null;
            error = $"{target.GetType().FullName} 上未找到成员 '{name}'";
            return false;
        }

        private static bool TryReadMember(object target, PropertyInfo property, out object value, out string error)
        {
            try
            {
                value = property.GetValue(target);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                value = null;
                error = $"读取 '{property.Name}' 失败: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}";
                return false;
            }
        }
    }
}
