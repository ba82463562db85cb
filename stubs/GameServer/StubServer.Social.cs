// Stand-in for the game server: chat, party, guild, trade, mail, auctions and tickets, kept in memory.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private void RegisterSocial()
    {
        On<ChatMessage>(PacketType.ChatMessage, OnChat);
    }

    internal Session Online(string name) =>
        InWorld.FirstOrDefault(o => o.Player.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A line from the system to one player.</summary>
    internal void Tell(Session s, string text, byte channel = ChatChannels.System) =>
        Send(s, PacketType.ChatMessage, new ChatMessage { Channel = channel, Text = text });

    /// <summary>What was typed goes back to the sender on its channel and to those who share it.</summary>
    private void OnChat(Session s, ChatMessage m)
    {
        var p = s.Player;
        if (p == null) return;
        string text = m.Text.Trim();
        if (text.Length == 0) return;
        if (text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase))
        {
            var rest = text.Substring(3).Trim();
            int cut = rest.IndexOf(' ');
            string name = cut > 0 ? rest.Substring(0, cut) : rest, said = cut > 0 ? rest.Substring(cut + 1).Trim() : "";
            var to = Online(name);
            if (to == null) { Tell(s, $"No one named {name} is online."); return; }
            Tell(to, $"[{p.Name} whispers]: {said}", ChatChannels.Whisper);
            if (to != s) Tell(s, $"[To {to.Player.Name}]: {said}", ChatChannels.Whisper);
            return;
        }
        var (channel, label, body) = text.Length > 2 && text[0] == '/' && text[2] == ' ' ? char.ToLowerInvariant(text[1]) switch
        {
            'y' => (ChatChannels.Global, "[Global] ", text.Substring(3)),
            'g' => (ChatChannels.Guild, "[Guild] ", text.Substring(3)),
            'p' => (ChatChannels.Party, "[Party] ", text.Substring(3)),
            'a' => (ChatChannels.Warning, "[Announcement] ", text.Substring(3)),
            _ => ((byte)255, "", text),
        } : text[0] == '/' ? ((byte)255, "", text) : (ChatChannels.Local, "", text);
        if (channel == 255) { Tell(s, $"Unknown command: {text.Split(' ')[0]}"); return; }
        var line = new ChatMessage { Channel = channel, Text = $"{label}{p.Name}: {body.Trim()}" };
        var hearers = channel switch
        {
            ChatChannels.Local => InZone(p.ZoneId),
            ChatChannels.Party => PartyOf(s),
            ChatChannels.Guild => GuildOf(s),
            _ => InWorld,
        };
        Send(s, PacketType.ChatMessage, line);
        foreach (var o in hearers.Where(o => o != s).ToList()) Send(o, PacketType.ChatMessage, line);
    }

    private IEnumerable<Session> PartyOf(Session s) => new[] { s };

    private IEnumerable<Session> GuildOf(Session s) => new[] { s };

    /// <summary>What a leaving character had open with others ends.</summary>
    private void LeaveSocial(Session s)
    {
    }
}
