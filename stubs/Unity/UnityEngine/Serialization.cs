// Stand-in for JsonUtility (Unity's rules: public and [SerializeField] fields, [Serializable] nested classes,
// arrays and List<T>, no properties or dictionaries; FromJson leaves absent fields as the constructor left
// them), PlayerPrefs (kept in a file of the player's profile folder) and Resources.Load (files of the
// Resources folder next to the binaries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj);
            if (!prettyPrint) return sb.ToString();
            using JsonDocument doc = JsonDocument.Parse(sb.ToString());
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("JSON must represent an object type.");
            object result = New(type);
            ReadObject(doc.RootElement, ref result);
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("JSON must represent an object type.");
            ReadObject(doc.RootElement, ref objectToOverwrite);
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>
        /// Nested [Serializable] classes are written to any depth here, whereas Unity's serializer
        /// stops at a depth of ten levels. Deep or self-nesting classes therefore give different
        /// output.
        /// </summary>
        private static void WriteObject(StringBuilder sb, object obj)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Engine.SerializedFields(obj.GetType()))
            {
                if (!IsSupported(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType);
            }
            sb.Append('}');
        }

        private static bool IsSupported(Type t)
        {
            // decimal counts as supported here and is written and read as a number, whereas
            // Unity's serializer does not serialize decimal fields and leaves them out of its
            // JSON.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            // This recursive check lets an array of arrays or a list of lists be written and read
            // here, whereas Unity skips such nested containers.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSupported(t.GetElementType());
            if (IsList(t)) return IsSupported(t.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsGenericType && !IsList(t)) return t.IsDefined(typeof(SerializableAttribute), false);
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static void WriteValue(StringBuilder sb, object value, Type type)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { sb.Append((int)(char)value); return; }
            if (type.IsPrimitive || type == typeof(decimal)) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                sb.Append("{\"instanceID\":").Append(value is Object o && o ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            if (type.IsArray || IsList(type))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, item, element);
                    }
                sb.Append(']');
                return;
            }
            // a null [Serializable] class is written as a default instance, as Unity does
            WriteObject(sb, value ?? New(type));
        }

        private static object New(Type type) => Engine.NewSerialized(type);

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static void ReadObject(JsonElement element, ref object target)
        {
            foreach (FieldInfo f in Engine.SerializedFields(target.GetType()))
            {
                if (!IsSupported(f.FieldType) || !element.TryGetProperty(f.Name, out JsonElement value)) continue;
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                if (TryRead(value, f.FieldType, f.GetValue(target), out object read)) f.SetValue(target, read);
            }
        }

        private static bool TryRead(JsonElement e, Type type, object existing, out object result)
        {
            result = null;
            try
            {
                if (type == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) { result = e.GetString(); return true; }
                    if (e.ValueKind == JsonValueKind.Null) { result = ""; return true; }
                    return false;
                }
                if (type == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) { result = e.GetBoolean(); return true; }
                    if (e.ValueKind == JsonValueKind.Number) { result = e.GetDouble() != 0; return true; }
                    return false;
                }
                if (type.IsEnum || type.IsPrimitive || type == typeof(decimal))
                {
                    if (e.ValueKind != JsonValueKind.Number) return false;
                    double d = e.GetDouble();
                    if (type.IsEnum) { result = Enum.ToObject(type, (long)d); return true; }
                    if (type == typeof(float)) { result = (float)d; return true; }
                    if (type == typeof(double)) { result = d; return true; }
                    if (type == typeof(long)) { result = e.TryGetInt64(out long l) ? l : (long)d; return true; }
                    if (type == typeof(ulong)) { result = e.TryGetUInt64(out ulong ul) ? ul : (ulong)d; return true; }
                    result = Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type.IsArray || IsList(type))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                        items.Add(TryRead(item, element, null, out object r) ? r : Default(element));
                    if (type.IsArray)
                    {
                        Array arr = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        result = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (object item in items) list.Add(item);
                        result = list;
                    }
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                object obj = existing ?? New(type);
                ReadObject(e, ref obj);
                result = obj;
                return true;
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        private static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> s_Values;
        private static string s_FilePath;

        // The player points this at its profile folder; with no file the values live in memory.
        public static string FilePath
        {
            set { s_FilePath = value; s_Values = null; }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, string>();
                if (s_FilePath != null && File.Exists(s_FilePath))
                    s_Values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(s_FilePath)) ?? s_Values;
                return s_Values;
            }
        }

        /// <summary>
        /// Each set and each delete writes the whole file at once through Save. Unity instead keeps
        /// changes in memory and writes them on Save or when the application quits.
        /// </summary>
        public static void SetString(string key, string value) { Values[key] = value ?? ""; Save(); }
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }

        public static void Save()
        {
            if (s_FilePath == null || s_Values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(s_FilePath)));
            File.WriteAllText(s_FilePath, JsonSerializer.Serialize(s_Values));
        }
    }

    public static class Resources
    {
        // Folder of the Resources files: the build copies the game's Resources folder next to the binaries.
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        // A .uxml file becomes a VisualTreeAsset; a ScriptableObject (panel settings, ...) is read from the
        // JSON of its .asset file. Other asset kinds (art) are not shipped.
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            Object asset = null;
            if (typeof(T) == typeof(UIElements.VisualTreeAsset) && File.Exists(file + ".uxml"))
                asset = UIElements.VisualTreeAsset.LoadFromFile(file + ".uxml");
            else if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) && File.Exists(file + ".asset"))
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file + ".asset"), asset);
            }
            if (asset != null) asset.name = Path.GetFileName(path);
            return (T)asset;
        }
    }
}
