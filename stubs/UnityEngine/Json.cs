// Stand-in for the Unity engine's JsonUtility (UnityEngine), over System.Text.Json. Plain: Unity's rules as
// src/ relies on them: public, non-readonly fields of serializable types only (no properties), null
// strings, arrays and lists written as empty.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields covers public fields only, so private fields marked SerializeField are
        /// neither written nor read here, unlike Unity, which serializes them.
        /// </summary>
        static readonly JsonSerializerOptions options = new()
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { Fields } }
        };

        static bool List(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool Kept(Type t) => t.IsArray ? Kept(t.GetElementType()) : List(t) ? Kept(t.GetGenericArguments()[0])
            : !t.IsGenericType && (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsDefined(typeof(SerializableAttribute), false));

        static void Fields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var p = info.Properties[i];
                if (p.AttributeProvider is not FieldInfo f || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !Kept(f.FieldType))
                {
                    info.Properties.RemoveAt(i);
                    continue;
                }
                var get = p.Get;
                var type = f.FieldType;
                if (type == typeof(string)) p.Get = o => get(o) ?? "";
                else if (type.IsArray) p.Get = o => get(o) ?? Array.CreateInstance(type.GetElementType(), 0);
                else if (List(type)) p.Get = o => get(o) ?? Activator.CreateInstance(type);
            }
        }

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) => string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize(json, type, options);
    }
}
