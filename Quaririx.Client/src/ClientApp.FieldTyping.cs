/*
 * Routes one typed character into whichever text field currently has focus. TypeGm first rejects
 * anything outside printable ASCII, then matches the focus id in _focus against a long switch.
 * Each case pairs a per-field character filter with a length cap and appends only when both pass,
 * so fields grow one keystroke at a time and nothing here removes characters. Fields that filter a
 * list also reset that list's scroll offset to zero. Several ranges of focus ids map onto arrays
 * or rows (NPC colour channels, drop chances, socket values) by subtracting a base id.
 */
using System.Net.Http;
using System.Text.Json;
using NAudio.Wave;
using SilkGL = Silk.NET.OpenGL.GL;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Silk.NET.Input;
using Silk.NET.Maths;
using StbImageSharp;
using LiteNetLib;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// When a case's when-guard fails, C# goes on to try the later cases in order; if none fits,
    /// the character is discarded and no field changes.
    /// </summary>
    private void TypeGm(char c)
    {
        // The range ' ' to '~' is printable ASCII, so control keys such as backspace, tab and
        // enter, DEL and every non-ASCII letter stop here; the later guards of the form c >= ' '
        // therefore accept every character that gets past this line.
        if (c is < ' ' or > '~') return;
        // _focus holds the id of the focused field; the F_ constants and the base ids below are
        // compared against it directly.
        switch (_focus)
        {
            case F_GM_JUMP when char.IsLetterOrDigit(c) || c == ' ' || c == '_':
                // The length check runs before the append, so a cap of 24 allows exactly 24
                // characters. Resetting _gmItemScroll shows the filtered list from its top, so the
                // view does not keep an offset taken from the longer, unfiltered list.
                if (_gmFilter.Length < 24) { _gmFilter += c; _gmItemScroll = 0; } break;
            case F_GMNPC_FILTER when char.IsLetterOrDigit(c) || c == ' ' || c == '_':
                // The NPC filter follows the same pattern as the jump filter, returning the NPC
                // list to its top on each accepted keystroke.
                if (_npcFilter.Length < 24) { _npcFilter += c; _npcListScroll = 0; } break;
            case F_GM_COUNT when c >= '0' && c <= '9':
                // Digits only plus a cap of 2 bound the count text to 0–99; the field can still be
                // empty, which this method does not prevent.
                if (_gmCount.Length < 2) _gmCount += c; break;
            // Account names take letters, digits and underscore, with no spaces, up to 16
            // characters; the party invite field below uses the same rule.
            case F_GM_ACCOUNT when char.IsLetterOrDigit(c) || c == '_':
                if (_gmAccount.Length < 16) _gmAccount += c; break;
            case F_PARTY_INVITE when char.IsLetterOrDigit(c) || c == '_':
                if (_partyInvite.Length < 16) _partyInvite += c; break;
            case F_GUILD_INVITE_NAME when char.IsLetterOrDigit(c) || c == ' ' || c == '_':
                if (_guildInviteNameInput.Length < 24) _guildInviteNameInput += c; break;
            case F_GUILD_MOTD when c >= ' ':
                if (_guildMotdField.Length < 200) _guildMotdField += c; break;
            case F_GUILD_DESC when c >= ' ':
                if (_guildDescField.Length < 400) _guildDescField += c; break;
            // Guild names also allow apostrophes and hyphens, unlike the invite name field above.
            case F_GUILD_CREATE when char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '_':
                if (_guildCreateField.Length < 24) _guildCreateField += c; break;
            case F_GUILD_BANK_GOLD when c >= '0' && c <= '9':
                // Seven digits cap the gold text at 9,999,999.
                if (_guildBankGold.Length < 7) _guildBankGold += c; break;
            case F_SPLIT_AMOUNT when c >= '0' && c <= '9':
                if (_splitAmount.Length < 4) _splitAmount += c; break;
            case F_TRADE_OFFER_AMOUNT when c >= '0' && c <= '9':
                if (_tradeOfferAmount.Length < 4) _tradeOfferAmount += c; break;
            case F_DG_NAME when c >= ' ':
                if (_dgName.Length < 40) _dgName += c; break;
            case F_DG_DESC when c >= ' ':
                if (_dgDesc.Length < 240) _dgDesc += c; break;
            case F_DG_REQ when c >= '0' && c <= '9':
                if (_dgReq.Length < 2) _dgReq += c; break;
            case F_DG_REC when c >= '0' && c <= '9':
                if (_dgRec.Length < 2) _dgRec += c; break;
            // NumChar decides which characters a coordinate may hold; each entrance, return, spawn
            // and respawn coordinate is capped at 7 characters.
            case F_DG_ENT_X when NumChar(c):
                if (_dgEntX.Length < 7) _dgEntX += c; break;
            case F_DG_ENT_Z when NumChar(c):
                if (_dgEntZ.Length < 7) _dgEntZ += c; break;
            case F_DG_RET_X when NumChar(c):
                if (_dgRetX.Length < 7) _dgRetX += c; break;
            case F_DG_RET_Z when NumChar(c):
                if (_dgRetZ.Length < 7) _dgRetZ += c; break;
            case F_DG_SPAWN_X when NumChar(c):
                if (_dgSpawnX.Length < 7) _dgSpawnX += c; break;
            case F_DG_SPAWN_Z when NumChar(c):
                if (_dgSpawnZ.Length < 7) _dgSpawnZ += c; break;
            case F_DG_RESP_X when NumChar(c):
                if (_dgRespX.Length < 7) _dgRespX += c; break;
            case F_DG_RESP_Z when NumChar(c):
                if (_dgRespZ.Length < 7) _dgRespZ += c; break;
            // Digits and '.' allow decimal text such as "0.75"; only the character set and length
            // are enforced here, and the text is parsed wherever _dgLight is read.
            case F_DG_LIGHT when (c >= '0' && c <= '9') || c == '.':
                if (_dgLight.Length < 5) _dgLight += c; break;
            // Accepts hex digits in either case and '#'; the cap of 7 fits '#' plus six hex
            // digits, but the position of '#' is not enforced here.
            case F_DG_TINT when (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') || c == '#':
                if (_dgTint.Length < 7) _dgTint += c; break;
            case F_DG_FOG when (c >= '0' && c <= '9') || c == '.':
                if (_dgFog.Length < 6) _dgFog += c; break;
            case F_SP_TEMPLATE when (char.IsLetter(c) || c == ' '):
                if (_spTemplate.Length < 24) { _spTemplate += c; _mobListScroll = 0; } break;
            case F_SP_LEVEL when c >= '0' && c <= '9':
                if (_spLevel.Length < 2) _spLevel += c; break;
            case F_SP_COUNT when c >= '0' && c <= '9':
                if (_spCount.Length < 2) _spCount += c; break;
            case F_SP_RESPAWN when c >= '0' && c <= '9':
                if (_spRespawn.Length < 4) _spRespawn += c; break;
            case F_SP_RADIUS when (c >= '0' && c <= '9') || c == '.':
                if (_spRadius.Length < 4) _spRadius += c; break;
            // One case covers the five model-path fields by testing that the focus id lies between
            // F_CLIENTPATH_NPC and F_CLIENTPATH_BUILD, treating those ids as a contiguous range;
            // the inner switch then picks the path string by the exact id.
            case var pm when pm >= F_CLIENTPATH_NPC && pm <= F_CLIENTPATH_BUILD && PathChar(c):
                switch (_focus)
                {
                    // The 128 cap is compared with the current length before PathText's result is
                    // appended; PathChar has already vetted c in the outer guard.
                    case F_CLIENTPATH_NPC: if (_npcModelPath.Length < 128) _npcModelPath += PathText(c); break;
                    case F_CLIENTPATH_ENEMY: if (_enemyModelPath.Length < 128) _enemyModelPath += PathText(c); break;
                    case F_CLIENTPATH_FORGE: if (_forgeModelPath.Length < 128) _forgeModelPath += PathText(c); break;
                    case F_CLIENTPATH_PROP: if (_propModelPath.Length < 128) _propModelPath += PathText(c); break;
                    case F_CLIENTPATH_BUILD: if (_buildModelPath.Length < 128) _buildModelPath += PathText(c); break;
                }
                // This break leaves the outer switch; the inner breaks only leave the inner one,
                // and an id inside the range that the inner switch does not list changes nothing.
                break;
            case F_SP_XP when c >= '0' && c <= '9':
                if (_spXp.Length < 6) _spXp += c; break;
            // NPC names take letters, spaces and apostrophes, with no digits or underscores.
            case F_NPC_NAME when char.IsLetter(c) || c == ' ' || c == '\'':
                if (_npcName.Length < 24) _npcName += c; break;
            case F_NPC_TALK when c >= ' ':
                if (_npcTalk.Length < 320) _npcTalk += c; break;
            case F_NPC_PRE when c >= ' ':
                if (_npcPre.Length < 320) _npcPre += c; break;
            case F_NPC_ACTIVE when c >= ' ':
                if (_npcActive.Length < 320) _npcActive += c; break;
            case F_NPC_DONE when c >= ' ':
                if (_npcDone.Length < 320) _npcDone += c; break;
            case F_NPC_AFTER when c >= ' ':
                if (_npcAfter.Length < 320) _npcAfter += c; break;
            // quest designer: flat fields
            case F_Q_NAME when char.IsLetter(c) || c == ' ' || c == '\'':
                if (_questName.Length < 40) _questName += c; break;
            case F_Q_TARGET when char.IsLetterOrDigit(c) || c == '_' || c == ' ':
                if (_questTarget.Length < 32) _questTarget += c; break;
            case F_Q_COUNT when c >= '0' && c <= '9':
                if (_questCount.Length < 2) _questCount += c; break;
            case F_Q_XP when c >= '0' && c <= '9':
                if (_questXp.Length < 6) _questXp += c; break;
            case F_Q_GOLD when c >= '0' && c <= '9':
                if (_questGold.Length < 6) _questGold += c; break;
            case F_Q_LEVEL when c >= '0' && c <= '9':
                if (_questLevel.Length < 2) _questLevel += c; break;
            case F_Q_DESC when c >= ' ':
                if (_questDesc.Length < 480) _questDesc += c; break;
            case F_Q_PRE when c >= ' ':
                if (_questPre.Length < 320) _questPre += c; break;
            case F_Q_ACTIVE when c >= ' ':
                if (_questActive.Length < 320) _questActive += c; break;
            case F_Q_DONE when c >= ' ':
                if (_questDone.Length < 320) _questDone += c; break;
            case F_Q_GIVE when char.IsLetterOrDigit(c) || c == '_' || c == ' ':
                if (_questGive.Length < 24) _questGive += c; break;
            case F_Q_TURN when char.IsLetterOrDigit(c) || c == '_' || c == ' ':
                if (_questTurn.Length < 24) _questTurn += c; break;
            // Reward ids allow letters, digits and underscore but no spaces, unlike the giver and
            // turn-in fields above.
            case F_Q_REWARD when char.IsLetterOrDigit(c) || c == '_':
                if (_questReward.Length < 32) _questReward += c; break;
            case F_BUILD_QUERY when char.IsLetterOrDigit(c) || c == ' ':
                // The build search resets _buildScroll on each accepted character, like the other
                // list filters.
                if (_buildQuery.Length < 32) { _buildQuery += c; _buildScroll = 0; } break;
            case F_PORTAL_NAME when char.IsLetterOrDigit(c) || c == ' ' || c == '\'':
                if (_portalName.Length < 32) _portalName += c; break;
            case F_GUIDE_DAY when (c >= '0' && c <= '9') || c == '.':
                // The day, night and fade lengths and both light settings each take up to 5 digits
                // or dots, so "120.5" fits exactly.
                if (_dayLen.Length < 5) _dayLen += c; break;
            case F_GUIDE_NIGHT when (c >= '0' && c <= '9') || c == '.':
                if (_nightLen.Length < 5) _nightLen += c; break;
            case F_GUIDE_FADE when (c >= '0' && c <= '9') || c == '.':
                if (_fadeLen.Length < 5) _fadeLen += c; break;
            case F_GUIDE_LIGHT_RANGE when (c >= '0' && c <= '9') || c == '.':
                if (_lightRange.Length < 5) _lightRange += c; break;
            case F_GUIDE_LIGHT_BRIGHT when (c >= '0' && c <= '9') || c == '.':
                if (_lightBright.Length < 5) _lightBright += c; break;
            case F_GUIDE_REPLY when c >= ' ':
                if (_guideReply.Length < 160) _guideReply += c; break;
            case F_GM_GOLD when c >= '0' && c <= '9':
                if (_gmGold.Length < 6) _gmGold += c; break;
            case F_GM_LEVEL when c >= '0' && c <= '9':
                if (_gmLevel.Length < 2) _gmLevel += c; break;
            case F_GM_TICKET_TEXT when c >= ' ':
                if (_ticketText.Length < 500) _ticketText += c; break;
            case F_MAIL_TO when char.IsLetterOrDigit(c) || c == ' ':
                // Mail recipients allow spaces but no underscore, up to 16 characters.
                if (_mailTo.Length < 16) _mailTo += c; break;
            case F_MAIL_SUBJECT when c >= ' ':
                if (_mailSubject.Length < 60) _mailSubject += c; break;
            case F_MAIL_BODY when c >= ' ':
                // The mail body holds at most 1000 characters.
                if (_mailBody.Length < 1000) _mailBody += c; break;
            case F_MAIL_GOLD when c >= '0' && c <= '9':
                if (_mailGold.Length < 7) _mailGold += c; break;
            case F_SIGN_LEFT when c >= ' ':
                if (_signLeft.Length < 180) _signLeft += c; break;
            case F_SIGN_RIGHT when c >= ' ':
                if (_signRight.Length < 180) _signRight += c; break;
            case F_SIGN_FRONT when c >= ' ':
                if (_signFront.Length < 180) _signFront += c; break;
            case F_SIGN_BACK when c >= ' ':
                if (_signBack.Length < 180) _signBack += c; break;
            case F_AUCTION_QUERY when c >= ' ':
                // The auction search accepts any printable character, and each accepted keystroke
                // returns the results list to its top.
                if (_auctionQuery.Length < 32) { _auctionQuery += c; _auctionScroll = 0; } break;
            case F_AUCTION_START when c >= '0' && c <= '9':
                if (_auctionStart.Length < 7) _auctionStart += c; break;
            case F_AUCTION_BUYOUT when c >= '0' && c <= '9':
                if (_auctionBuyout.Length < 7) _auctionBuyout += c; break;
            case F_AUCTION_BID when c >= '0' && c <= '9':
                if (_auctionBidAmount.Length < 7) _auctionBidAmount += c; break;
            case F_FORGE_NAME when char.IsLetterOrDigit(c) || c == ' ' || c == '\'':
                if (_forgeName.Length < 28) _forgeName += c; break;
            case F_FORGE_DAMAGE when c >= '0' && c <= '9':
                if (_forgeDamage.Length < 2) _forgeDamage += c; break;
            case F_FORGE_ARMOR when c >= '0' && c <= '9':
                if (_forgeArmor.Length < 2) _forgeArmor += c; break;
            case F_FORGE_STR when c >= '0' && c <= '9':
                if (_forgeStr.Length < 2) _forgeStr += c; break;
            case F_FORGE_DEX when c >= '0' && c <= '9':
                if (_forgeDex.Length < 2) _forgeDex += c; break;
            case F_FORGE_AGI when c >= '0' && c <= '9':
                if (_forgeAgi.Length < 2) _forgeAgi += c; break;
            case F_FORGE_VIT when c >= '0' && c <= '9':
                if (_forgeVit.Length < 2) _forgeVit += c; break;
            case F_FORGE_INT when c >= '0' && c <= '9':
                if (_forgeInt.Length < 2) _forgeInt += c; break;
            case F_FORGE_WIS when c >= '0' && c <= '9':
                if (_forgeWis.Length < 2) _forgeWis += c; break;
            case F_FORGE_MAGIC when c >= '0' && c <= '9':
                if (_forgeMagic.Length < 2) _forgeMagic += c; break;
            case F_FORGE_CRIT when c >= '0' && c <= '9':
                if (_forgeCrit.Length < 2) _forgeCrit += c; break;
            case F_FORGE_HASTE when c >= '0' && c <= '9':
                if (_forgeHaste.Length < 2) _forgeHaste += c; break;
            case F_FORGE_STRBONUS when c >= '0' && c <= '9':
                if (_forgeStrBonus.Length < 2) _forgeStrBonus += c; break;
            case F_FORGE_LEVEL when c >= '0' && c <= '9':
                if (_forgeLevel.Length < 2) _forgeLevel += c; break;
            case F_FORGE_COST when c >= '0' && c <= '9':
                if (_forgeCost.Length < 6) _forgeCost += c; break;
            case F_FORGE_SELL when c >= '0' && c <= '9':
                if (_forgeSell.Length < 6) _forgeSell += c; break;
            case F_TEX_NAME when char.IsLetterOrDigit(c) || c == ' ':
                if (_texName.Length < 24) _texName += c; break;
            // Three digits cap the mob's HP, damage and armor text at 999 each.
            case F_SP_HP when c >= '0' && c <= '9':
                if (_mobHp.Length < 3) _mobHp += c; break;
            case F_SP_DMG when c >= '0' && c <= '9':
                if (_mobDmg.Length < 3) _mobDmg += c; break;
            case F_SP_ARM when c >= '0' && c <= '9':
                if (_mobArm.Length < 3) _mobArm += c; break;
            case F_DROPS_SEARCH when char.IsLetterOrDigit(c) || c == ' ' || c == '_':
                if (_dropSearch.Length < 24) { _dropSearch += c; _dropPickScroll = 0; } break;
            case F_SP_GEAR when c >= '0' && c <= '9':
                if (_mobGear.Length < 3) _mobGear += c; break;
            case F_SP_GOLD_MIN when c >= '0' && c <= '9':
                if (_mobGoldMin.Length < 6) _mobGoldMin += c; break;
            case F_SP_GOLD_MAX when c >= '0' && c <= '9':
                if (_mobGoldMax.Length < 6) _mobGoldMax += c; break;
            case F_SP_GOLD_CHANCE when c >= '0' && c <= '9':
                // Three digits allow up to 999 even for a chance value; no range check happens in
                // this method.
                if (_mobGoldChance.Length < 3) _mobGoldChance += c; break;
            case F_SHOP_ITEM when char.IsLetterOrDigit(c) || c == '_':
                if (_shopItem.Length < 32) _shopItem += c; break;
            case F_SHOP_PRICE when c >= '0' && c <= '9':
                if (_shopPrice.Length < 6) _shopPrice += c; break;
            case F_Q_REQ when char.IsLetterOrDigit(c) || c == '_' || c == ' ':
                if (_questReq.Length < 40) _questReq += c; break;
            case F_REGION_NAME when char.IsLetterOrDigit(c) || c == ' ' || c == '\'':
                if (_regionName.Length < 28) _regionName += c; break;
            case F_REGION_RADIUS when c >= '0' && c <= '9':
                if (_regionRadius.Length < 3) _regionRadius += c; break;
            case F_REGION_DURATION when c >= '0' && c <= '9':
                if (_regionWeatherDuration.Length < 3) _regionWeatherDuration += c; break;
            case F_TRADE_COPPER when c >= '0' && c <= '9':
                // Nine digits cap the copper text at 999,999,999, which still fits in a 32-bit int
                // whose maximum is 2,147,483,647.
                if (_tradeCopper.Length < 9) _tradeCopper += c; break;
            case F_ENE_NAME when char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '_':
                // Typing an enemy name also resets _enemyListScroll, the same offset that the
                // enemy filter below resets.
                if (_enemyName.Length < 32) { _enemyName += c; _enemyListScroll = 0; } break;
            case F_ENE_R when c >= '0' && c <= '9':
                if (_enemyR.Length < 3) _enemyR += c; break;
            case F_ENE_G when c >= '0' && c <= '9':
                if (_enemyG.Length < 3) _enemyG += c; break;
            case F_ENE_B when c >= '0' && c <= '9':
                if (_enemyB.Length < 3) _enemyB += c; break;
            case F_ENE_FILTER when char.IsLetterOrDigit(c) || c == ' ' || c == '_':
                if (_enemyFilter.Length < 24) { _enemyFilter += c; _enemyListScroll = 0; } break;
            case F_ENE_DEBUFF_CHANCE when c >= '0' && c <= '9':
                if (_enemyDebuffChance.Length < 3) _enemyDebuffChance += c; break;
            case F_ENE_DEBUFF_STRENGTH when c >= '0' && c <= '9':
                if (_enemyDebuffStrength.Length < 3) _enemyDebuffStrength += c; break;
            case F_ENE_DEBUFF_DURATION when c >= '0' && c <= '9':
                if (_enemyDebuffDuration.Length < 4) _enemyDebuffDuration += c; break;
            // Focus ids from NpcRgbFieldBase up to 277 index _npcRgb by their offset, three
            // channels per colour: NpcRgbFieldBase + 4 edits _npcRgb[4] and marks
            // _npcRgbAuthored[4 / 3], which is index 1. EnsureNpcCustom runs before the append,
            // and only while the channel still has room for a digit.
            case >= NpcRgbFieldBase and < 278 when c >= '0' && c <= '9':
                if (_npcRgb[_focus - NpcRgbFieldBase].Length < 3) { EnsureNpcCustom(); _npcRgb[_focus - NpcRgbFieldBase] += c; _npcRgbAuthored[(_focus - NpcRgbFieldBase) / 3] = true; } break;
            // This open-ended range catches every digit typed with a focus id at or above
            // DropFieldBase that no earlier case took, so its place after the NPC colour case
            // matters; the offset from DropFieldBase selects the drop row.
            case >= DropFieldBase when c >= '0' && c <= '9':
                // When DropRowAt returns null, the keystroke is discarded and no row changes.
                DropRow? chanceRow = DropRowAt(_focus - DropFieldBase);
                if (chanceRow is not null && chanceRow.Chance.Length < 3) chanceRow.Chance += c;
                break;
            // Here the length check sits in the guard, so a full socket field fails this case and
            // the switch goes on to try the later cases instead of stopping at once.
            case >= SocketFieldBase and < 319 when NumChar(c) && _socketText[_focus - SocketFieldBase].Length < 8:
                _socketText[_focus - SocketFieldBase] += c;
                break;
            // Id 320 is matched by number; it takes path characters for _socketModel under the
            // same 128 cap as the model paths above.
            case 320 when PathChar(c):
                if (_socketModel.Length < 128) _socketModel += PathText(c);
                break;
            case F_SOCKET_ITEM:
                // Any character that passed the printable-ASCII check at the top is accepted for
                // the item query, up to 40 characters.
                if (c != 0 && _socketItemQuery.Length < 40) _socketItemQuery += c;
                break;
        }
    }
}
