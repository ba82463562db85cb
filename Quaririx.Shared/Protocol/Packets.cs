using System;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Quaririx.Shared;

/// <summary>
/// A packet is its type byte followed by the message as UTF-8 JSON. An empty body reads as a fresh
/// message; a null string or list in the JSON keeps the message's own (empty) default.
/// </summary>
public static partial class Packets
{
    public static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { KeepDefaultOnNull } },
    };

    public static byte[] Write<T>(PacketType type, T value)
    {
        if (value is null) return new[] { (byte)type };
        var body = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options);
        var data = new byte[body.Length + 1];
        data[0] = (byte)type;
        Buffer.BlockCopy(body, 0, data, 1, body.Length);
        return data;
    }

    /// <summary>The message after the type byte. Malformed JSON throws JsonException.</summary>
    public static T Read<T>(byte[] data)
    {
        if (data == null || data.Length <= 1) return Activator.CreateInstance<T>();
        var value = JsonSerializer.Deserialize<T>(new ReadOnlySpan<byte>(data, 1, data.Length - 1), Options);
        return value is null ? Activator.CreateInstance<T>() : value;
    }

    // Strings and collections that arrive as null leave the initialised default in place.
    private static void KeepDefaultOnNull(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        foreach (var property in info.Properties)
        {
            var type = property.PropertyType;
            var set = property.Set;
            if (set == null || (type != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(type))) continue;
            property.Set = (obj, value) => { if (value != null) set(obj, value); };
        }
    }
}
