/*
 * Handles copy, cut and paste for whichever text field has focus, and auto-repeats Backspace while
 * it is held. FocusedFieldText maps the integer _focus id to the string behind that field.
 * CopyField writes that string to the keyboard clipboard. CutField copies and then clears the
 * field through ClearInput. PasteField feeds the clipboard through TypeChar one character at a
 * time. TickKeyRepeat runs each frame with the frame's delta time and calls Backspace on a timer
 * for as long as the key stays in _keys.
 */
using Silk.NET.Input;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Returns null when the focused id has no text behind it, which makes copying a no-op. The
    /// login screen is checked first, so ids 2, 3, 90 and 91 map to fields only there. Ids 4 and 50
    /// map on any screen, and any other id below 20 yields null.
    /// </summary>
    private string? FocusedFieldText()
    {
        if (_screen == Screen.Login)
        {
            return _focus switch
            {
                2 => _user,
                3 => _pass,
                90 => _email,
                91 => _resetCode,
                _ => null,
            };
        }
        if (_focus == 4) return _charName;
        if (_focus == 50) return _chat;
        if (_focus < 20) return null;

        // Arms are tried from top to bottom, so an id matched by an earlier arm never reaches the
        // open-ended drop arm. Range arms index arrays by their offset from a base constant; for
        // example, NpcRgbFieldBase + 2 reads _npcRgb[2]. Drop ids yield the row's Chance, or null
        // when DropRowAt finds no row.
        return _focus switch
        {
            20 => _gmFilter,
            21 => _gmCount,
            22 => _gmAccount,
            23 => _spTemplate,
            24 => _spLevel,
            25 => _spCount,
            26 => _spRespawn,
            27 => _spRadius,
            28 => _npcName,
            29 => _npcTalk,
            30 => _questName,
            31 => _questTarget,
            32 => _questCount,
            33 => _questXp,
            34 => _questGold,
            35 => _questDesc,
            36 => _questGive,
            37 => _questTurn,
            38 => _questReward,
            39 => _buildQuery,
            40 => _forgeName,
            41 => _forgeDamage,
            42 => _forgeArmor,
            43 => _forgeStr,
            44 => _forgeDex,
            45 => _forgeAgi,
            46 => _forgeVit,
            47 => _forgeInt,
            48 => _forgeWis,
            49 => _portalName,
            51 => _forgeMagic,
            52 => _forgeCrit,
            53 => _forgeHaste,
            54 => _forgeStrBonus,
            55 => _forgeLevel,
            56 => _forgeCost,
            57 => _forgeSell,
            58 => _texName,
            59 => _mobHp,
            60 => _mobDmg,
            61 => _mobArm,
            62 => _partyInvite,
            64 => _mobGear,
            65 => _shopItem,
            66 => _shopPrice,
            67 => _questReq,
            68 => _regionName,
            69 => _regionRadius,
            70 => _npcPre,
            71 => _npcActive,
            72 => _npcDone,
            73 => _npcAfter,
            74 => _npcProfession,
            75 => _questActive,
            76 => _questDone,
            77 => _dayLen,
            78 => _nightLen,
            79 => _fadeLen,
            80 => _lightRange,
            81 => _lightBright,
            82 => _guideReply,
            83 => _gmGold,
            84 => _ticketText,
            85 => _mobGoldMin,
            86 => _mobGoldMax,
            87 => _mobGoldChance,
            88 => _spXp,
            89 => _gmLevel,
            92 => _signLeft,
            93 => _signRight,
            94 => _signFront,
            95 => _signBack,
            96 => _dropSearch,
            97 => _npcFilter,
            100 => _guildInviteNameInput,
            101 => _guildMotdField,
            102 => _guildDescField,
            103 => _guildCreateField,
            104 => _guildBankGold,
            120 => _mailTo,
            121 => _mailSubject,
            122 => _mailBody,
            123 => _mailGold,
            130 => _dgName,
            131 => _dgDesc,
            132 => _dgReq,
            133 => _dgRec,
            134 => _dgEntX,
            135 => _dgEntZ,
            136 => _dgRetX,
            137 => _dgRetZ,
            138 => _dgSpawnX,
            139 => _dgSpawnZ,
            140 => _dgRespX,
            141 => _dgRespZ,
            144 => _dgLight,
            145 => _dgTint,
            146 => _dgFog,
            200 => _auctionQuery,
            201 => _auctionStart,
            202 => _auctionBuyout,
            203 => _auctionBidAmount,
            210 => _regionWeatherDuration,
            216 => _tradeCopper,
            217 => _splitAmount,
            218 => _tradeOfferAmount,
            220 => _enemyName,
            221 => _enemyR,
            222 => _enemyG,
            223 => _enemyB,
            224 => _enemyFilter,
            225 => _enemyDebuffChance,
            226 => _enemyDebuffStrength,
            227 => _enemyDebuffDuration,
            228 => _questLevel,
            >= NpcRgbFieldBase and < 278 => _npcRgb[_focus - NpcRgbFieldBase],
            >= SocketFieldBase and < 319 => _socketText[_focus - SocketFieldBase],
            320 => _socketModel,
            321 => _socketItemQuery,
            >= DropFieldBase => DropRowAt(_focus - DropFieldBase)?.Chance,
            _ => null,
        };
    }

    private void CopyField()
    {
        var text = FocusedFieldText();
        // With no keyboard, or with no mapped field, nothing is written and the clipboard keeps
        // its previous contents.
        if (_keyboard is null || text is null) return;
        _keyboard.ClipboardText = text;
    }

    private void CutField()
    {
        CopyField();
        // This clear still runs when CopyField wrote nothing.
        ClearInput(_focus);
    }

    private void PasteField()
    {
        var clip = _keyboard?.ClipboardText;
        // Returns when there is no keyboard or the clipboard is null or empty.
        if (string.IsNullOrEmpty(clip)) return;
        foreach (var ch in clip)
        {
            // Tabs and line breaks are dropped, so multi-line text arrives as one line. Every
            // other character goes through TypeChar, the same handler a typed key uses.
            if (ch is '\t' or '\n' or '\r') continue;
            TypeChar(ch);
        }
    }

    /// <summary>
    /// Only Backspace repeats. The timer is reset rather than added to, so any overshoot below zero
    /// is discarded and each tick deletes at most once. At 60 fps, with frames of about 0.0167 s,
    /// repeats land roughly every third frame.
    /// </summary>
    private void TickKeyRepeat(float dt)
    {
        if (!_keys.Contains(Key.Backspace))
        {
            // Releasing the key clears the state, so the next press waits the full initial delay
            // again.
            _repeatKey = Key.Unknown;
            _repeatTimer = 0f;
            return;
        }
        if (_repeatKey != Key.Backspace)
        {
            _repeatKey = Key.Backspace;
            // The first frame the key is seen held only starts the 0.35 s delay and deletes
            // nothing.
            _repeatTimer = 0.35f;
            return;
        }
        _repeatTimer -= dt;
        if (_repeatTimer > 0f) return;
        Backspace();
        _repeatTimer = 0.035f;
    }
}
