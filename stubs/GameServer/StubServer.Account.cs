// Stand-in for the game server: accounts, characters and entering and leaving the world.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every character made in this run, by id (its id is also its entity id in the world).</summary>
    private readonly Dictionary<int, PlayerStateDto> _states = new();
    private int _nextCharacter = 1;
    private readonly Random _random = new();

    private void RegisterAccount()
    {
        On<AuthRequest>(PacketType.Register, (s, r) =>
        {
            if (r.Username.Trim().Length == 0 || r.Password.Length == 0) { Auth(s, false, "Enter a name and a password."); return; }
            if (_accounts.ContainsKey(r.Username.Trim())) { Auth(s, false, "That account name is taken."); return; }
            s.Account = _accounts[r.Username.Trim()] = new Account { Username = r.Username.Trim(), Password = r.Password, Email = r.Email.Trim() };
            Auth(s, true, "Account created.");
        });
        On<AuthRequest>(PacketType.Login, (s, r) =>
        {
            // The login screen says new names are registered: an unknown name makes its account.
            if (r.Username.Trim().Length == 0 || r.Password.Length == 0) { Auth(s, false, "Enter a name and a password."); return; }
            if (!_accounts.TryGetValue(r.Username.Trim(), out var account))
                account = _accounts[r.Username.Trim()] = new Account { Username = r.Username.Trim(), Password = r.Password };
            if (account.Password != r.Password) { Auth(s, false, "Wrong password."); return; }
            if (Banned(account.Username)) { Auth(s, false, "This account is banned."); return; }
            s.Account = account;
            Auth(s, true, "");
        });
        On<RecoverRequest>(PacketType.Recover, (s, r) =>
        {
            var account = ByEmail(r.Email);
            if (account == null) { Auth(s, false, "No account uses that email."); return; }
            account.ResetCode = _random.Next(100000, 1000000).ToString();
            Console.WriteLine($"   reset code for {account.Username} <{account.Email}>: {account.ResetCode}");
            Auth(s, true, "A reset code was sent to your email.");
        });
        On<ResetPasswordRequest>(PacketType.ResetPassword, (s, r) =>
        {
            var account = ByEmail(r.Email);
            if (account == null || account.ResetCode.Length == 0 || account.ResetCode != r.Code.Trim()) { Auth(s, false, "That code is not right."); return; }
            if (r.Password.Length == 0) { Auth(s, false, "Enter a new password."); return; }
            account.Password = r.Password;
            account.ResetCode = "";
            Auth(s, true, "Password changed. Log in with the new one.");
        });
        On<CreateCharacterRequest>(PacketType.CreateCharacter, (s, r) =>
        {
            if (s.Account == null) return;
            string name = r.Name.Trim();
            if (name.Length == 0) { Auth(s, false, "Enter a name."); return; }
            if (_states.Values.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { Auth(s, false, "That name is taken."); return; }
            if (!Content.Classes.TryGetValue(r.ClassId, out var cls)) { Auth(s, false, "Unknown class."); return; }
            int id = _nextCharacter++;
            _states[id] = NewCharacter(id, name, cls);
            s.Account.Characters.Add(new CharacterSummary { Id = id, Name = name, ClassId = cls.Id, Level = 1 });
            s.Account.Looks[id] = r.Look;
            Auth(s, true, $"{name} was created.");
        });
        On<IdRequest>(PacketType.DeleteCharacter, (s, r) =>
        {
            if (s.Account == null) return;
            int removed = s.Account.Characters.RemoveAll(c => c.Id == r.Id);
            s.Account.Looks.Remove(r.Id);
            _states.Remove(r.Id);
            Auth(s, removed > 0, removed > 0 ? "Character deleted." : "No such character.");
        });
        On<IdRequest>(PacketType.SelectCharacter, (s, r) =>
        {
            if (s.Account == null || !s.Account.Characters.Any(c => c.Id == r.Id) || !_states.TryGetValue(r.Id, out var state))
            {
                Auth(s, false, "No such character.");
                return;
            }
            state.Role = RoleOf(s.Account.Username);
            bool test = r.Realm == TestRealmId;
            EnterWorld(s, state, test ? TestRealmId : Content.Zone.Id, Content.Zone.SpawnX, Content.Zone.SpawnZ);
        });
        On<IdRequest>(PacketType.LogoutRequest, (s, _) =>
        {
            Leave(s);
            Auth(s, true, "");
        });
        On<ReadyNotice>(PacketType.ReadyNotice, (_, _) => { });
    }

    private Account ByEmail(string email) =>
        _accounts.Values.FirstOrDefault(a => a.Email.Length > 0 && a.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The answer to every account request: the outcome, the message and the character list.</summary>
    private void Auth(Session s, bool ok, string message) => Send(s, PacketType.AuthResult, new AuthResult
    {
        Ok = ok, Message = message, CanTestRealm = _options.TestRealm,
        Characters = s.Account?.Characters.Select(c => new CharacterSummary { Id = c.Id, Name = c.Name, ClassId = c.ClassId, Level = _states.TryGetValue(c.Id, out var p) ? p.Level : c.Level }).ToList() ?? new(),
    });

    /// <summary>A fresh character of a class: its stats, starter skill on the bar and starter items in the bag.</summary>
    private PlayerStateDto NewCharacter(int id, string name, ClassDef cls)
    {
        var p = new PlayerStateDto
        {
            EntityId = id, Name = name, ClassId = cls.Id, Level = 1, XpToNext = 100,
            Hp = 100, MaxHp = 100, Mana = 100, MaxMana = 100,
            Str = cls.Stats.Str, Dex = cls.Stats.Dex, Agi = cls.Stats.Agi, Vit = cls.Stats.Vit, IntStat = cls.Stats.Int, Wis = cls.Stats.Wis,
            MoveSpeed = 5.2f, Carry = 100, Copper = 2_000_000, BankBagsUnlocked = 1,
        };
        for (int i = 0; i < 10; i++) p.ActionBar.Add(i == 0 ? cls.StarterSkill : "");
        for (int i = 0; i < BagSize; i++) p.Bag.Add(new BagSlotDto());
        for (int i = 0; i < BankSize; i++) p.Bank.Add(new BagSlotDto());
        foreach (var slot in EquipSlots) p.Equipment.Add(new EquipSlotDto { Slot = slot });
        if (cls.StarterSkill.Length > 0) p.Skills.Add(cls.StarterSkill);
        foreach (var item in cls.StarterItems) Give(p, item, 1);
        return p;
    }

    private const int BagSize = 24, BankSize = 20;
    private static readonly string[] EquipSlots =
        { "mainhand", "offhand", "helmet", "chest", "legs", "boots", "necklace", "ring", "bag1", "bag2", "bag3", "bag4" };
}
