using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace FateDiagnostics;

/// <summary>
/// Resolves the game's own types by full name from its Assembly-CSharp, cached; null when absent.
/// </summary>
internal static class NativeTypes
{
    private static readonly ConcurrentDictionary<string, Type> cache = new ConcurrentDictionary<string, Type>();

    internal static Type Get(string fullName)
    {
        if (cache.TryGetValue(fullName, out var type)) return type;
        var native = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
        return native == null ? null : cache[fullName] = native.GetType(fullName, false);
    }
}

/// <summary>
/// Reads a member of a game object by name: fields, then properties, then parameterless methods,
/// public or not, walking the base types. A null target or a missing member gives null.
/// </summary>
internal static class NativeMember
{
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    internal static object Read(object target, string name)
    {
        if (target == null) return null;
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Flags);
            if (field != null) return field.GetValue(target);
            var property = type.GetProperty(name, Flags);
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
            var method = type.GetMethod(name, Flags, null, Type.EmptyTypes, null);
            if (method != null) return method.Invoke(target, null);
        }
        return null;
    }

    internal static object InvokeSingleFloat(object target, string name, float value)
    {
        for (var type = target?.GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(name, Flags, null, new[] { typeof(float) }, null);
            if (method != null) return method.Invoke(target, new object[] { value });
        }
        return null;
    }
}
