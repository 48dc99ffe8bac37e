// Stand-in for UnityEngine.JsonUtility, on Newtonsoft.Json with Unity's rules: the fields Unity serializes (public
// non-[NonSerialized] and [SerializeField] private instance fields, no properties, no dictionaries), nested
// [Serializable] classes, arrays and List<T>; null strings written as "" and null serializable objects as
// default-valued objects (writing only: the project reads no JSON through it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        class UnityFieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                List<MemberInfo> result = new List<MemberInfo>();
                List<Type> chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                     && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Serialized(f)) result.Add(f);
                return result;
            }
            static bool Serialized(FieldInfo f)
            {
                if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
                return SerializableType(f.FieldType);
            }
            internal static bool SerializableType(Type t)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
                if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && SerializableType(t.GetElementType());
                // A List whose element type is itself a List or an array passes this check and is
                // written here, whereas Unity does not serialize nested collections.
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
                // Fields holding a UnityEngine.Object are left out of the JSON here, whereas Unity
                // writes such a reference as an object carrying its instance ID.
                if (typeof(Object).IsAssignableFrom(t)) return false;
                if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
                if (t.IsGenericType || t.IsAbstract || t.IsInterface) return false;
                return t.IsDefined(typeof(SerializableAttribute), false) && (t.Namespace == null || !t.Namespace.StartsWith("System"));
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                Type ft = ((FieldInfo)member).FieldType;
                if (ft == typeof(string)) p.ValueProvider = new NullAs(p.ValueProvider, "");
                else if (ft.IsClass && !ft.IsArray && !(ft.IsGenericType) && ft.GetConstructor(Type.EmptyTypes) != null)
                    p.ValueProvider = new NullAs(p.ValueProvider, null, ft);
                return p;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                c.MemberSerialization = MemberSerialization.Fields;
                return c;
            }
        }

        // Unity writes a null string as "" and a null serializable object as an object with default values
        class NullAs : IValueProvider
        {
            readonly IValueProvider inner; readonly object value; readonly Type make;
            public NullAs(IValueProvider inner, object value, Type make = null) { this.inner = inner; this.value = value; this.make = make; }
            public object GetValue(object target) { return inner.GetValue(target) ?? (make != null ? Activator.CreateInstance(make) : value); }
            public void SetValue(object target, object v) { inner.SetValue(target, v); }
        }

        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
        };

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || obj is string || t.IsArray || obj is IList)
                throw new ArgumentException("JSON must represent an object type.");
            JsonSerializer ser = JsonSerializer.Create(s_settings);
            StringWriter sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (JsonTextWriter w = new JsonTextWriter(sw))
            {
                w.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                w.Indentation = 4;
                ser.Serialize(w, obj);
            }
            return sw.ToString();
        }
    }
}
