// Stands in for UnityEngine.JsonUtility: public and [SerializeField] fields, nested [Serializable] types, lists and arrays, enums as numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Converts objects to and from JSON by Unity's serialization rules.</summary>
    public static class JsonUtility
    {
        /// <summary>Creates an object of type T from JSON; invalid JSON throws ArgumentException.</summary>
        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        /// <summary>Creates an object of the given type from JSON.</summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            object target = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, target);
            return target;
        }

        /// <summary>Reads JSON into the fields of an existing object.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using JsonDocument document = Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }

            Fill(objectToOverwrite, document.RootElement);
        }

        /// <summary>Writes the serializable fields of the object as JSON.</summary>
        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        /// <summary>Writes the serializable fields of the object as JSON, indented by four spaces when asked.</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }

            using MemoryStream stream = new MemoryStream();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4 }))
            {
                WriteObject(writer, obj, obj.GetType());
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json ?? "");
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        /// <summary>The instance fields Unity serializes, base class fields first.</summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            if (type.BaseType != null && type.BaseType != typeof(object) && type.BaseType != typeof(ValueType))
            {
                foreach (FieldInfo field in Fields(type.BaseType))
                {
                    yield return field;
                }
            }

            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                bool chosen = field.IsPublic || field.IsDefined(typeof(SerializeField), true);
                if (chosen && !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) && IsSupported(field.FieldType))
                {
                    yield return field;
                }
            }
        }

        private static bool IsSupported(Type type)
        {
            Type element = ElementType(type);
            if (element != null)
            {
                return ElementType(element) == null && IsSupported(element);
            }

            return IsSimple(type) || (IsSerializable(type) && !typeof(IEnumerable).IsAssignableFrom(type) && !type.IsGenericTypeDefinition);
        }

        private static bool IsSerializable(Type type)
        {
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string);
        }

        /// <summary>The element type of an array or List, else null.</summary>
        private static Type ElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            }

            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        private static void WriteObject(Utf8JsonWriter writer, object value, Type type)
        {
            writer.WriteStartObject();
            foreach (FieldInfo field in Fields(type))
            {
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(value), field.FieldType);
            }

            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type)
        {
            Type element = ElementType(type);
            if (element != null)
            {
                writer.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        WriteValue(writer, item, element);
                    }
                }

                writer.WriteEndArray();
            }
            else if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                writer.WriteNumberValue((float)value);
            }
            else if (type == typeof(double))
            {
                writer.WriteNumberValue((double)value);
            }
            else if (type == typeof(char))
            {
                writer.WriteNumberValue((char)value);
            }
            else if (type == typeof(ulong))
            {
                writer.WriteNumberValue((ulong)value);
            }
            else if (type.IsPrimitive || type.IsEnum)
            {
                writer.WriteNumberValue(Convert.ToInt64(value));
            }
            else
            {
                WriteObject(writer, value ?? Activator.CreateInstance(type, true), type);
            }
        }

        private static void Fill(object target, JsonElement json)
        {
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                if (json.TryGetProperty(field.Name, out JsonElement value))
                {
                    if (TryRead(value, field.FieldType, field.GetValue(target), out object result))
                    {
                        field.SetValue(target, result);
                    }
                }
            }
        }

        /// <summary>Converts a JSON value to the type; a value of the wrong kind is skipped.</summary>
        private static bool TryRead(JsonElement json, Type type, object existing, out object result)
        {
            result = null;
            Type element = ElementType(type);
            if (element != null)
            {
                if (json.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JsonElement item in json.EnumerateArray())
                {
                    list.Add(TryRead(item, element, null, out object read) ? read : Default(element));
                }

                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, list.Count);
                    list.CopyTo(array, 0);
                    result = array;
                }
                else
                {
                    result = list;
                }

                return true;
            }

            if (type == typeof(string))
            {
                result = json.ValueKind == JsonValueKind.String ? json.GetString() : null;
                return json.ValueKind == JsonValueKind.String || json.ValueKind == JsonValueKind.Null;
            }

            if (type == typeof(bool))
            {
                result = json.ValueKind == JsonValueKind.True;
                return json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False;
            }

            if (type.IsPrimitive || type.IsEnum)
            {
                if (json.ValueKind != JsonValueKind.Number)
                {
                    return false;
                }

                Type numberType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                object number = numberType == typeof(float) || numberType == typeof(double)
                    ? Convert.ChangeType(json.GetDouble(), numberType)
                    : numberType == typeof(ulong)
                        ? json.GetUInt64()
                        : Convert.ChangeType(json.TryGetInt64(out long whole) ? whole : (long)json.GetDouble(), numberType);
                result = type.IsEnum ? Enum.ToObject(type, number) : number;
                return true;
            }

            if (json.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            result = existing ?? New(type);
            Fill(result, json);
            return true;
        }

        private static object Default(Type type)
        {
            return type == typeof(string) ? null : type.IsValueType || IsSerializable(type) ? New(type) : null;
        }

        /// <summary>Like Unity's serializer, makes an object of a type that has no parameterless constructor without calling one.</summary>
        private static object New(Type type)
        {
            return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
