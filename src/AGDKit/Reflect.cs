/*
 * Reads and writes an instance field or property by name, public or not, declared on the
 * object's type or any base type. Get gives the default of T when the member is missing or holds
 * null (or a value of another type); Set on a missing member does nothing.
 */
using System;
using System.Reflection;

namespace AGDKit
{
    public static class Reflect
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static MemberInfo Find(object obj, string name)
        {
            for (Type t = obj?.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Flags);
                if (f != null) return f;
                PropertyInfo p = t.GetProperty(name, Flags);
                if (p != null) return p;
            }
            return null;
        }

        public static bool Has(object obj, string name) { return Find(obj, name) != null; }

        public static T Get<T>(object obj, string name)
        {
            MemberInfo m = Find(obj, name);
            object value = m is FieldInfo f ? f.GetValue(obj) : m is PropertyInfo p ? p.GetValue(obj, null) : null;
            return value is T t ? t : default(T);
        }

        public static void Set(object obj, string name, object value)
        {
            MemberInfo m = Find(obj, name);
            if (m is FieldInfo f) f.SetValue(obj, value);
            else if (m is PropertyInfo p) p.SetValue(obj, value, null);
        }
    }
}
