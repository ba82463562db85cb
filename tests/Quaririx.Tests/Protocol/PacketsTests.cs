/*
 * Packets.Write puts the packet type byte first and the message as JSON after it. Read decodes
 * that JSON into the requested class, and the Body helper builds the same layout by hand. The
 * round-trip test finds message classes by name, fills each one with Fill so that properties hold
 * values other than their defaults, and compares what was sent and what came back as JSON text
 * under Packets.Options. Further tests cover empty or null bodies, undefined type bytes, truncated
 * JSON and the prop wire helpers.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using Quaririx.Shared;
using Xunit;

namespace Quaririx.Tests;

public class PacketsTests
{
    /// <summary>
    /// These message classes do not end in Dto, Request or Reply, so they are listed by name for
    /// discovery.
    /// </summary>
    private static readonly string[] Messages = { "AuthResult", "CharacterSummary", "ChatMessage", "SpawnBatch", "MoveLoc", "ReadyNotice" };

    [Fact]
    public void EveryMessageClassRoundTrips()
    {
        var types = typeof(Packets).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.IsPublic
            && (t.Name.EndsWith("Dto") || t.Name.EndsWith("Request") || t.Name.EndsWith("Reply") || Messages.Contains(t.Name))).ToList();
        // The lower bound catches a discovery filter that quietly matches only a few classes.
        Assert.True(types.Count > 90, $"only {types.Count} message classes");
        // Read is generic, so a closed method is built for each type found at run time. Exceptions
        // from Invoke arrive wrapped in TargetInvocationException.
        var read = typeof(Packets).GetMethod(nameof(Packets.Read))!;
        foreach (var type in types)
        {
            var sent = Fill(type, 0);
            // Every class is sent under one type byte, so the body's decoding does not depend on
            // that byte.
            var data = Packets.Write(PacketType.GmRequest, sent);
            Assert.Equal((byte)PacketType.GmRequest, data[0]);
            var back = read.MakeGenericMethod(type).Invoke(null, new object[] { data })!;
            Assert.Equal(Json(sent), Json(back));
        }
    }

    [Fact]
    public void EmptyAndNullBodiesReadAsEmptyMessages()
    {
        // The three inputs are no bytes at all, the type byte alone, and a written null message.
        // All three read as a message with a non-null Bag and an empty Name.
        foreach (var data in new[] { new byte[0], new[] { (byte)PacketType.PlayerState }, Packets.Write<PlayerStateDto>(PacketType.PlayerState, null) })
        {
            var state = Packets.Read<PlayerStateDto>(data);
            Assert.NotNull(state.Bag);
            Assert.Equal("", state.Name);
        }
        // Explicit JSON nulls become empty values, while the other fields are still read, as Level
        // 3 shows.
        var nulls = Body(PacketType.PlayerState, "{\"Name\":null,\"Bag\":null,\"Quests\":null,\"Pet\":null,\"Level\":3}");
        var read = Packets.Read<PlayerStateDto>(nulls);
        Assert.Equal(3, read.Level);
        Assert.Equal("", read.Name);
        Assert.Empty(read.Bag);
        Assert.Empty(read.Quests);
        Assert.Empty(Packets.Read<WorldEditDto>(Body(PacketType.WorldLayout, "null")).Towns);
    }

    [Fact]
    public void UnknownTypeKeepsItsByteAndGarbageThrows()
    {
        // 250 is not a defined PacketType. Write still stores that byte, and Read decodes the body
        // without checking it.
        var data = Packets.Write((PacketType)250, new ChatMessage { Channel = 3, Text = "hi" });
        Assert.False(Enum.IsDefined(typeof(PacketType), (PacketType)data[0]));
        Assert.Equal("hi", Packets.Read<ChatMessage>(data).Text);
        // Truncated JSON throws JsonException or a subclass of it.
        Assert.ThrowsAny<JsonException>(() => Packets.Read<ChatMessage>(Body(PacketType.ChatMessage, "{\"Text\":")));
    }

    [Fact]
    public void PropsAndPieceSkinsSurviveTheWire()
    {
        var prop = new PropDef
        {
            Id = "p1", Kind = "sign", X = 10, Z = 20, Yaw = 1.5f, Sx = 2, Tint = new[] { 0.5f, 0.25f, 1f }, SignLeft = "Inn",
            Pieces = new Dictionary<string, string> { ["roof"] = "tex_a", ["door=1;x"] = "tex b" },
            PieceTints = new Dictionary<string, float[]> { ["roof"] = new[] { 1f, 0f, 0f } },
        };
        var stamp = Packets.Read<PropStampDto>(Packets.Write(PacketType.PropStamp, new PropStampDto { ZoneId = "z", Prop = PropWire.ToDto(prop) }));
        var back = PropWire.FromDto(stamp.Prop);
        Assert.Equal(Json(prop), Json(back));
        // An empty piece dictionary packs and unpacks back to empty.
        Assert.Empty(PieceWire.Unpack(PieceWire.Pack(new Dictionary<string, string>())));
    }

    private static byte[] Body(PacketType type, string json)
        => new[] { (byte)type }.Concat(System.Text.Encoding.UTF8.GetBytes(json)).ToArray();

    private static string Json(object value) => JsonSerializer.Serialize(value, value.GetType(), Packets.Options);

    // A sample of the type with every settable property given a value other than its default.
    private static object Fill(Type type, int depth)
    {
        // The depth is part of the string, so strings at different depths differ.
        if (type == typeof(string)) return "s" + depth;
        if (type == typeof(bool)) return true;
        // The last declared value differs from the default first value whenever the enum has two
        // or more members.
        if (type.IsEnum) { var all = Enum.GetValues(type); return all.GetValue(all.Length - 1)!; }
        // A property one level down gets 8, since depth + 7 is used.
        if (type.IsPrimitive) return Convert.ChangeType(depth + 7, type);
        if (type.IsArray)
        {
            // Only index 1 is filled, so index 0 keeps the element default and the round trip must
            // also carry a null or zero element.
            var array = Array.CreateInstance(type.GetElementType()!, 2);
            array.SetValue(Fill(type.GetElementType()!, depth + 1), 1);
            return array;
        }
        // A type without a parameterless constructor throws here.
        var value = Activator.CreateInstance(type)!;
        // Past depth 3, objects are left as constructed, which ends recursion through types that
        // contain themselves.
        if (depth > 3) return value;
        if (value is IDictionary dict)
        {
            // The value type is taken as the second generic argument, and the dictionary gets one
            // entry under "k".
            dict["k"] = Fill(type.GetGenericArguments()[1], depth + 1);
            return value;
        }
        if (value is IList list)
        {
            list.Add(Fill(type.GetGenericArguments()[0], depth + 1));
            return value;
        }
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (p.CanWrite && p.GetIndexParameters().Length == 0 && (p.PropertyType.IsClass || p.PropertyType.IsPrimitive || p.PropertyType.IsEnum))
                p.SetValue(value, Fill(p.PropertyType, depth + 1));
        return value;
    }
}
