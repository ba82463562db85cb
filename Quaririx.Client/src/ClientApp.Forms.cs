/*
 * Turns UI hit ids and keystrokes into client state changes and server requests. It covers
 * right-click actions, guild bank drag drops, and the login, realm, character-creation and
 * character-select forms. Hit ids take the form of a prefix plus an index, such as "bag:3"; each
 * branch parses the index, checks it against the local lists, then sends one packet through Send.
 * Submit chooses the next step from _screen and _creating. Typed characters pass from TypeChar to
 * Type, and then possibly to TypeGm, all routed by the shared _focus field.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Numerics;
using System.Globalization;
using LiteNetLib;
using LiteNetLib.Utils;
using NAudio.Wave;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using StbImageSharp;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Runs when a drag that started on guild bank slot _dragGuildBank is released over hit.
    /// Dropping on another guild slot moves the item, dropping on a numbered bag slot withdraws
    /// into that slot, and dropping on the bag area withdraws with BagIndex -1. For example,
    /// dragging slot 2 onto "guildbank:5" sends a move from 2 to 5, while dropping it back on
    /// "guildbank:2" sends nothing.
    /// </summary>
    private void FinishDragGuildBank(string hit)
    {
        // A negative drag index means no guild bank drag is active.
        if (_localPlayer == null || _dragGuildBank < 0) return;
        if (hit.StartsWith("guildbank:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan("guildbank:".Length), out var ti))
        {
            if (ti != _dragGuildBank) Send(PacketType.GuildBankMove, new GuildBankMoveRequest { FromBankIndex = _dragGuildBank, ToBankIndex = ti }, true);
        }
        else if (hit.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan("bag:".Length), out var bi))
            Send(PacketType.GuildBankWithdraw, new GuildBankWithdrawRequest { BankIndex = _dragGuildBank, BagIndex = bi }, true);
        else if (hit is "bags" or "bag" || hit.StartsWith("bag:", StringComparison.Ordinal))
            Send(PacketType.GuildBankWithdraw, new GuildBankWithdrawRequest { BankIndex = _dragGuildBank, BagIndex = -1 }, true);
    }
    private void HandleRight(string id)
    {
        // Right-clicking one of your own trade offer slots asks the server to remove it, but only
        // while a trade is open.
        if (id.StartsWith("trade-mine:", StringComparison.Ordinal) && int.TryParse(id.AsSpan("trade-mine:".Length), out var offerSlot) && _trade != null)
        {
            Send(PacketType.TradeAction, new TradeRequest { Op = "remove", From = new MoveLoc { Container = 4, SlotIndex = offerSlot } }, true);
            return;
        }
        // Right-clicking either tab toggles the chat menu. Closing the menu also resets
        // _chatAlphaOpen.
        if (id is "chat-tab" or "log-tab")
        {
            _chatMenu = !_chatMenu;
            if (!_chatMenu) _chatAlphaOpen = false;
            return;
        }
        // Stores the member and cursor position so a context menu can be drawn there.
        if (id.StartsWith("guild-member:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("guild-member:".Length), out var memberId))
        {
            _contextMemberId = memberId;
            _contextX = UiMouse.X;
            _contextY = UiMouse.Y;
            return;
        }
        // Same pattern as the guild member menu, but for units.
        if (id.StartsWith("unit:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("unit:".Length), out var unitId))
        {
            _unitMenuId = unitId;
            _contextX = UiMouse.X;
            _contextY = UiMouse.Y;
            return;
        }
        // The branches above work without a player; every branch below reads _localPlayer.
        if (_localPlayer == null) return;
        if (id.StartsWith("bagslot:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("bagslot:".Length), out var eqBagSlot))
        {
            // ElementAtOrDefault returns null when the index is out of range, and the coalesce
            // turns that into an empty name, so no Unequip is sent.
            var slot = Slots.BagEquip.ElementAtOrDefault(eqBagSlot) ?? "";
            if (slot.Length > 0) Send(PacketType.Unequip, new UnequipRequest { Slot = slot }, true);
            return;
        }
        // Handles items inside an equipped bag, addressed by a MoveLoc built from the bag slot and
        // the content index. Checks run in order: an open shop sells the item, a bag item unequips
        // the containing bag's slot, and a usable item is used. Index -1 tells the request to rely
        // on Loc.
        if (id.StartsWith("bagcontent:", StringComparison.Ordinal)
            && TryParseBagContent(id, out var contentBagSlot, out var contentIndex))
        {
            var loc = new MoveLoc { Container = 2, ContainerIndex = contentBagSlot, SlotIndex = contentIndex };
            var stack = LocSlot(loc);
            // Empty slots and item ids with no recipe in _content do nothing.
            if (!stack.Has || !_content!.Items.TryGetValue(stack.ItemId, out var recipe)) return;
            if (_dialog?.Shop is { Count: > 0 })
                Send(PacketType.Sell, new IndexRequest { Index = -1, Loc = loc }, true);
            else if (recipe.IsBag)
                Send(PacketType.Unequip, new UnequipRequest { Slot = Slots.BagEquip.ElementAtOrDefault(contentBagSlot) ?? "" }, true);
            else if (recipe.IsUsable)
                Send(PacketType.UseItem, new IndexRequest { Index = -1, Loc = loc }, true);
            return;
        }
        if (id.StartsWith("bag:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("bag:".Length), out var index))
        {
            // Out-of-range or empty bag slots are ignored.
            if (index < 0 || index >= _localPlayer.Bag.Count || !_localPlayer.Bag[index].Has) return;
            // Only the first matching branch applies, in this order: guild bank deposit, bank
            // deposit, shop sale, eat, use, equip. An item that is both food and usable is eaten.
            // A bank index of -1 leaves the target slot unspecified.
            if (_guildBankOpen && _guildBank is { CanUse: true })
                Send(PacketType.GuildBankDeposit, new GuildBankDepositRequest { BagIndex = index, BankIndex = -1 }, true);
            else if (_dialog is { Banker: true })
                Send(PacketType.BankDeposit, new BankDepositRequest { BagIndex = index, BankIndex = -1 }, true);
            else if (_dialog?.Shop is { Count: > 0 })
                Send(PacketType.Sell, new IndexRequest { Index = index }, true);
            else if (_content!.Items.TryGetValue(_localPlayer.Bag[index].ItemId, out var recipe)
                && recipe.IsFood)
                Send(PacketType.Eat, new EatRequest { Index = index }, true);
            else if (_content.Items.TryGetValue(_localPlayer.Bag[index].ItemId, out recipe) && recipe.IsUsable)
                Send(PacketType.UseItem, new IndexRequest { Index = index }, true);
            else if (_content.Items.TryGetValue(_localPlayer.Bag[index].ItemId, out recipe)
                && recipe.Slot.Length > 0)
                Send(PacketType.Equip, new IndexRequest { Index = index }, true);
        }
        else if (id.StartsWith("guildbank:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("guildbank:".Length), out var bankIndex))
        {
            // Withdraws only from an occupied slot within the guild bank's bounds.
            if (_guildBank == null || bankIndex < 0 || bankIndex >= _guildBank.Slots.Count || !_guildBank.Slots[bankIndex].Has) return;
            Send(PacketType.GuildBankWithdraw, new GuildBankWithdrawRequest { BankIndex = bankIndex, BagIndex = -1 }, true);
        }
        else if (id.StartsWith("bank:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan("bank:".Length), out var bankIndex2))
        {
            // Withdraws only from an occupied slot within the player's bank bounds.
            if (bankIndex2 < 0 || bankIndex2 >= _localPlayer.Bank.Count || !_localPlayer.Bank[bankIndex2].Has) return;
            Send(PacketType.BankWithdraw, new BankWithdrawRequest { BankIndex = bankIndex2, BagIndex = -1 }, true);
        }
        else if (id.StartsWith("eq:", StringComparison.Ordinal))
            Send(PacketType.Unequip, new UnequipRequest { Slot = id["eq:".Length..] }, true);
        else if (id.StartsWith("npc-sel:", StringComparison.Ordinal))
        {
            // Asks the server, through a GM "goto", to move to the chosen NPC's X/Z position; an
            // unknown id sends nothing.
            var npcId = id["npc-sel:".Length..];
            var target = _npcEdits.FirstOrDefault(n => n.Id == npcId);
            if (target != null) Send(PacketType.GmAction, new GmRequest { Op = "goto", X = target.X, Z = target.Z }, true);
        }
    }
    /// <summary>
    /// _creating is checked before the Characters screen, so submitting while the create form is
    /// open creates a character instead of entering the world.
    /// </summary>
    private void Submit()
    {
        if (_screen == Screen.Login)
        {
            // On the forgot form, a full six-digit reset code chooses ResetPassword; any shorter
            // code chooses Recover. Connect then acts on _pending.
            _pending = _loginForm == LoginForm.Register ? PendingAuth.Register
                : _loginForm == LoginForm.Forgot ? (_resetCode.Length == 6 ? PendingAuth.ResetPassword : PendingAuth.Recover)
                : PendingAuth.Login;
            Connect();
        }
        else if (_creating)
            CreateCharacter();
        else if (_screen == Screen.Characters)
            EnterSelected();
        else if (_screen == Screen.Realms)
            ChooseRealm();
    }
    private void ChooseRealm()
    {
        // Realm index 1 selects "testrealm"; any other index leaves the name empty, which
        // EnterSelected reports as the normal world. The name is sent with SelectCharacter.
        _selectedRealm = _realmIndex == 1 ? "testrealm" : "";
        _screen = Screen.Characters;
        // Focus 4 is the character name field, as Type shows.
        _focus = 4;
        _status = _realmIndex == 1 ? "Test Realm selected." : "Quaririx selected.";
    }
    private void CreateCharacter()
    {
        // The clamp keeps an out-of-range class index on the first or last class instead of
        // throwing.
        var cls = ClassOrder[Math.Clamp(_classIndex, 0, ClassOrder.Length - 1)];
        // Builds a pipe-separated look string in the order shade, hair, hair colour, beard, 1,
        // top, cloth, pants, boots, hat, hat colour, gender, height, width, eye. The fixed 1
        // matches Build = 1 in the preview. Height and width use the invariant culture with up to
        // three decimals, so 1f gives "1" and 1.05f gives "1.05".
        var look = string.Join('|', string.Join('|', _charShade, _charHair, _charHairColor, _charBeard, 1,
            _charTop, _charCloth, _charPants, _charBoots, _charHat, _charHatColor, _charGender),
            _charHeight.ToString("0.###", CultureInfo.InvariantCulture), _charWidth.ToString("0.###", CultureInfo.InvariantCulture), _charEye);
        Send(PacketType.CreateCharacter, new CreateCharacterRequest
        {
            Name = _charName.Trim(), ClassId = cls, Look = look,
        }, true);
    }
    /// <summary>
    /// Resets the form to default appearance values; _classIndex is kept, and ApplyClassLook then
    /// sets the clothing for that class.
    /// </summary>
    private void OpenCreate()
    {
        _creating = true;
        _charName = "";
        _focus = 4;
        _status = "";
        _charGender = 0;
        _charShade = 2;
        _charHair = 1;
        _charHairColor = 1;
        _charBeard = 0;
        _charBoots = 8;
        _charHeight = 1f; _charWidth = 1f; _charEye = 0;
        ApplyClassLook();
    }
    private void ApplyClassLook()
    {
        var cls = ClassOrder[Math.Clamp(_classIndex, 0, ClassOrder.Length - 1)];
        // Maps each class to a shared colour index for cloth, pants and hat; unknown classes get
        // 3.
        var color = cls switch { "warrior" => 1, "ranger" => 2, "mage" => 0, "cleric" => 4, _ => 3 };
        _charCloth = color;
        _charPants = color;
        _charHatColor = color;
        _charTop = cls == "mage" ? 3 : 0;
        _charHat = cls switch { "mage" => 5, "ranger" => 2, _ => 0 };
    }
    private void DrawCreateStage()
    {
        // Clears every gear slot so the preview shows only the chosen body and clothing.
        _renderer.WearHelm = _renderer.WearChest = _renderer.WearLegs = _renderer.WearBoots = _renderer.WearMain = _renderer.WearOff = 0;
        _renderer.HelmFamily = _renderer.ChestFamily = _renderer.LegsFamily = _renderer.BootsFamily = _renderer.MainFamily = _renderer.OffFamily = "";
        // The preview framing scales with the chosen height, starting from a base of 1.8.
        _renderer.BeginPreview((int)_createStage.X, (int)_createStage.Y, (int)_createStage.W, (int)_createStage.H, 1.8f * _charHeight, false);
        // The model turns with time at 0.45 per time unit.
        _renderer.DrawActor(Vector3.Zero, _time * 0.45f, CreatePreviewColors(), "", 1, 0f, 0f, 0f, false, false, false, _time, false, "", 0, "", "", null, null);
        _renderer.EndPreview();
        _renderer.BlitPreview();
    }
    private byte[] CreatePreviewColors()
    {
        var cls = ClassOrder[Math.Clamp(_classIndex, 0, ClassOrder.Length - 1)];
        float r = 0.7f, g = 0.7f, b = 0.7f;
        // Uses the class colour when it has at least three components; otherwise the tint stays
        // grey at 0.7.
        if (_content!.Classes.TryGetValue(cls, out var def) && def.Color.Length >= 3)
            (r, g, b) = (def.Color[0], def.Color[1], def.Color[2]);
        return NpcLooks.PaintLook(new NpcLooks.Parts
        {
            Skin = _charShade, Hair = _charHair, HairColor = _charHairColor, Beard = _charBeard, Build = 1, Top = _charTop,
            Cloth = _charCloth, Pants = _charPants, Boots = _charBoots, Hat = _charHat, HatColor = _charHatColor, Gender = _charGender,
            Height = _charHeight, Width = _charWidth, EyeRgb = NpcLooks.EyeSwatches[NpcLooks.Wrap(_charEye, NpcLooks.EyeSwatches.Length)],
        }, r, g, b);
    }
    private void EnterSelected()
    {
        // An invalid selection does nothing.
        if (_charIndex < 0 || _charIndex >= _characters.Count) return;
        // Clears actors, movement prediction, input sequencing and open dialogs before the
        // SelectCharacter request, so no state from an earlier session carries into the new world.
        _actors.Clear();
        _havePos = false;
        ResetPrediction();
        _inputSeq = default;
        _lastAckSeq = default;
        _ackSpeed = default;
        _ackSprinting = default;
        _sprintHeld = default;
        _moveAccum = default;
        _dialog = null;
        _loot = null;
        _renderer.InvalidateTerrain();
        _mapImage = null; // rebuild the flattened map for this realm/copy
        _mapImageKey = default;
        BeginWorldEntry();
        Send(PacketType.SelectCharacter, new IdRequest { Id = _characters[_charIndex].Id, Realm = _selectedRealm }, true);
        _status = _selectedRealm.Length > 0 ? "Entering the test realm..." : "Entering the world...";
    }
    // Tab cycles the focused field on both the login and character screens.
    private void CycleFocus()
    {
        // Register cycles 2→3→90→2, Forgot cycles 90→91→3→90, and plain login alternates between 2
        // and 3. Any other screen always returns to field 4.
        if (_screen == Screen.Login)
            _focus = _loginForm switch { LoginForm.Register => _focus == 2 ? 3 : _focus == 3 ? 90 : 2, LoginForm.Forgot => _focus == 90 ? 91 : _focus == 91 ? 3 : 90, _ => _focus == 2 ? 3 : 2 };
        else
            _focus = 4;
    }
    private void Type(char c)
    {
        if (_screen == Screen.Login)
        {
            // The username takes up to 16 letters, digits or underscores. The password takes up to
            // 64 printable ASCII characters. The email takes up to 80 printable characters with no
            // spaces. The reset code takes up to six digits.
            if (_focus == 2 && _user.Length < 16 && (char.IsLetterOrDigit(c) || c == '_')) _user += c;
            else if (_focus == 3 && _pass.Length < 64 && c is >= ' ' and <= '~') _pass += c;
            else if (_focus == 90 && _email.Length < 80 && c is >= ' ' and <= '~' && !char.IsWhiteSpace(c)) _email += c;
            else if (_focus == 91 && _resetCode.Length < 6 && char.IsDigit(c)) _resetCode += c;
        }
        else
        {
            // Character names take letters only, up to 16 of them. Focus values of 20 and above go
            // to TypeGm.
            if (_focus == 4 && _charName.Length < 16 && char.IsLetter(c)) _charName += c;
            else if (_focus >= 20) TypeGm(c);
        }
    }
    /// <summary>
    /// Accepts digits, minus and dot, so it allows text such as "-1.5" but does not check the
    /// format.
    /// </summary>
    private static bool NumChar(char c) => c is >= '0' and <= '9' or '-' or '.';
    private static bool PathChar(char c) => char.IsLetterOrDigit(c) || c is '/' or '\\' or '_' or '-' or '.';
    /// <summary>
    /// Backslashes become forward slashes, so typed paths always use "/".
    /// </summary>
    private static string PathText(char c) => c == '\\' ? "/" : c.ToString();
    /// <summary>
    /// Focus 50 is the chat line, which takes up to 180 characters and drops control characters
    /// below space; other focus values go to Type.
    /// </summary>
    private void TypeChar(char c) { if (_focus == 50) { if (_chat.Length < 180 && c >= ' ') _chat += c; } else Type(c); }
}
