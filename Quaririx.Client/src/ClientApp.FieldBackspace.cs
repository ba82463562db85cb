/*
 * Handles a Backspace press for whichever editable text field currently has focus. `_focus` is
 * tested against one field id or id range after another, and the first match loses the last
 * character of its backing string. An empty field is left unchanged, so repeated presses are
 * harmless. Search and filter fields also reset their list scroll. The range branches map the
 * focus offset onto arrays: NPC RGB values, drop-row chances and socket texts.
 */
namespace Quaririx.Client;

internal sealed partial class ClientApp
{

    /// <summary>
    /// Each field's text is an immutable string, so deleting means assigning a new string built
    /// with the range `[..^1]`, which holds every character except the last. The Length check
    /// before each slice keeps an empty field as it is.
    /// </summary>
    private void BackspaceGm()
    {
        // The branches form one if/else-if chain, so a single call edits at most one field. When
        // `_focus` matches nothing, including every range test, the call does nothing. Order
        // matters for the range branches near the end, because some of them accept open-ended
        // ranges.
        if (_focus == FocusGmFilter)
        {
            // Shortening the filter can change which items match. Resetting `_gmItemScroll` to 0
            // makes the refiltered list start at its top rather than at an offset taken from the
            // longer filter.
            if (_gmFilter.Length > 0) { _gmFilter = _gmFilter[..^1]; _gmItemScroll = 0; }
        }
        else if (_focus == FocusNpcFilter)
        {
            // Same pattern as the GM item filter: the NPC list scroll goes back to 0 whenever the
            // filter text actually changes. An empty filter leaves the scroll untouched, because
            // the whole block is skipped.
            if (_npcFilter.Length > 0) { _npcFilter = _npcFilter[..^1]; _npcListScroll = 0; }
        }
        else if (_focus == FocusGmCount)
        {
            // Unlike the filter fields, this count field has no scroll state to reset. A
            // one-character value such as "5" becomes "", and further presses then hit the Length
            // guard and do nothing.
            if (_gmCount.Length > 0) _gmCount = _gmCount[..^1];
        }

        else if (_focus == FocusGmGold)
        {
            // Plain text trim with no side effects. For example "250" becomes "25" on one press
            // and "2" on the next.
            if (_gmGold.Length > 0) _gmGold = _gmGold[..^1];
        }

        else if (_focus == FocusGmLvl)
        {
            // Only the stored text changes here. No other state is touched when the level field
            // shrinks.
            if (_gmLevel.Length > 0) _gmLevel = _gmLevel[..^1];
        }

        else if (_focus == FocusGmAccount)
        {
            // The account field follows the same guarded trim. This and every following
            // single-field branch behave identically unless a comment notes a side effect.
            if (_gmAccount.Length > 0) _gmAccount = _gmAccount[..^1];
        }
        else if (_focus == FocusPartyInvite) { if (_partyInvite.Length > 0) _partyInvite = _partyInvite[..^1]; }
        else if (_focus == FocusGuildInvite) { if (_guildInviteNameInput.Length > 0) _guildInviteNameInput = _guildInviteNameInput[..^1]; }
        else if (_focus == FocusGuildMotd) { if (_guildMotdField.Length > 0) _guildMotdField = _guildMotdField[..^1]; }
        else if (_focus == FocusGuildDesc) { if (_guildDescField.Length > 0) _guildDescField = _guildDescField[..^1]; }
        else if (_focus == FocusGuildCreate) { if (_guildCreateField.Length > 0) _guildCreateField = _guildCreateField[..^1]; }
        else if (_focus == FocusGuildBankGold) { if (_guildBankGold.Length > 0) _guildBankGold = _guildBankGold[..^1]; }
        // Inventory split-quantity prompt digit backspace
        else if (_focus == FocusSplitAmount) { if (_splitAmount.Length > 0) _splitAmount = _splitAmount[..^1]; }
        // Party trade-money offer digit backspace
        else if (_focus == FocusTradeOffer) { if (_tradeOfferAmount.Length > 0) _tradeOfferAmount = _tradeOfferAmount[..^1]; }

        // Map art-editor dungeon-config text fields.
        else if (_focus == FocusDgName) { if (_dgName.Length > 0) _dgName = _dgName[..^1]; }
        else if (_focus == FocusDgDesc) { if (_dgDesc.Length > 0) _dgDesc = _dgDesc[..^1]; }
        else if (_focus == FocusDgReq) { if (_dgReq.Length > 0) _dgReq = _dgReq[..^1]; }
        else if (_focus == FocusDgRec) { if (_dgRec.Length > 0) _dgRec = _dgRec[..^1]; }
        else if (_focus == FocusDgEntX) { if (_dgEntX.Length > 0) _dgEntX = _dgEntX[..^1]; }
        else if (_focus == FocusDgEntZ) { if (_dgEntZ.Length > 0) _dgEntZ = _dgEntZ[..^1]; }
        else if (_focus == FocusDgRetX) { if (_dgRetX.Length > 0) _dgRetX = _dgRetX[..^1]; }
        else if (_focus == FocusDgRetZ) { if (_dgRetZ.Length > 0) _dgRetZ = _dgRetZ[..^1]; }
        else if (_focus == FocusDgSpawnX) { if (_dgSpawnX.Length > 0) _dgSpawnX = _dgSpawnX[..^1]; }
        else if (_focus == FocusDgSpawnZ) { if (_dgSpawnZ.Length > 0) _dgSpawnZ = _dgSpawnZ[..^1]; }
        else if (_focus == FocusDgRespX) { if (_dgRespX.Length > 0) _dgRespX = _dgRespX[..^1]; }
        else if (_focus == FocusDgRespZ) { if (_dgRespZ.Length > 0) _dgRespZ = _dgRespZ[..^1]; }
        else if (_focus == FocusDgLight) { if (_dgLight.Length > 0) _dgLight = _dgLight[..^1]; }
        else if (_focus == FocusDgTint) { if (_dgTint.Length > 0) _dgTint = _dgTint[..^1]; }
        else if (_focus == FocusDgFog) { if (_dgFog.Length > 0) _dgFog = _dgFog[..^1]; }
        // Enemy authoring text fields.
        else if (_focus == FocusEnemyName) { if (_enemyName.Length > 0) _enemyName = _enemyName[..^1]; }
        else if (_focus == FocusEnemyR) { if (_enemyR.Length > 0) _enemyR = _enemyR[..^1]; }
        else if (_focus == FocusEnemyG) { if (_enemyG.Length > 0) _enemyG = _enemyG[..^1]; }
        else if (_focus == FocusEnemyB) { if (_enemyB.Length > 0) _enemyB = _enemyB[..^1]; }
        else if (_focus == FocusEnemyFilter) { if (_enemyFilter.Length > 0) { _enemyFilter = _enemyFilter[..^1]; _enemyListScroll = 0; } }
        // Enemy authoring: on-hit debuff fields.
        else if (_focus == FocusEnemyDebuffChance) { if (_enemyDebuffChance.Length > 0) _enemyDebuffChance = _enemyDebuffChance[..^1]; }
        else if (_focus == FocusEnemyDebuffStrength) { if (_enemyDebuffStrength.Length > 0) _enemyDebuffStrength = _enemyDebuffStrength[..^1]; }
        else if (_focus == FocusEnemyDebuffDuration) { if (_enemyDebuffDuration.Length > 0) _enemyDebuffDuration = _enemyDebuffDuration[..^1]; }

        else if (_focus >= NpcRgbFieldBase && _focus < NpcRgbFieldBase + 30)
        {
            // 3 NPC RGB fields x 10 entries.
            if (_npcRgb[_focus - NpcRgbFieldBase].Length > 0)
            {
                // Called only when there is a character to remove, and always before the array is
                // written. A backspace on an empty RGB field therefore never reaches
                // `EnsureNpcCustom`.
                EnsureNpcCustom();
                // The offset from `NpcRgbFieldBase` selects one of 30 slots, from 0 to 29, in
                // `_npcRgb`. For example, focus `NpcRgbFieldBase + 7` edits `_npcRgb[7]`.
                _npcRgb[_focus - NpcRgbFieldBase] = _npcRgb[_focus - NpcRgbFieldBase][..^1];
                // Slots are grouped in threes, one group per entry. Dividing the slot index by 3
                // gives the entry number 0–9, which is then marked as authored. For example, slot
                // 7 gives 7 / 3 = 2, so `_npcRgbAuthored[2]` becomes true. The flag is set only
                // when a character was actually removed.
                _npcRgbAuthored[(_focus - NpcRgbFieldBase) / 3] = true;
            }
        }
        else if (_focus == FocusGuideReply) { if (_guideReply.Length > 0) _guideReply = _guideReply[..^1]; }
        else if (_focus == FocusTicketText) { if (_ticketText.Length > 0) _ticketText = _ticketText[..^1]; }
        else if (_focus == FocusMailTo) { if (_mailTo.Length > 0) _mailTo = _mailTo[..^1]; }
        else if (_focus == FocusMailSubject) { if (_mailSubject.Length > 0) _mailSubject = _mailSubject[..^1]; }
        else if (_focus == FocusMailBody) { if (_mailBody.Length > 0) _mailBody = _mailBody[..^1]; }
        else if (_focus == FocusMailGold) { if (_mailGold.Length > 0) _mailGold = _mailGold[..^1]; }
        else if (_focus == FocusSignLeft) { if (_signLeft.Length > 0) _signLeft = _signLeft[..^1]; }
        else if (_focus == FocusSignRight) { if (_signRight.Length > 0) _signRight = _signRight[..^1]; }
        else if (_focus == FocusSignFront) { if (_signFront.Length > 0) _signFront = _signFront[..^1]; }
        else if (_focus == FocusSignBack) { if (_signBack.Length > 0) _signBack = _signBack[..^1]; }
        else if (_focus == FocusSpTemplate)
        { if (_spTemplate.Length > 0) { _spTemplate = _spTemplate[..^1]; _mobListScroll = 0; } }
        else if (_focus == FocusSpLevel) { if (_spLevel.Length > 0) _spLevel = _spLevel[..^1]; }
        else if (_focus == FocusSpCount) { if (_spCount.Length > 0) _spCount = _spCount[..^1]; }
        else if (_focus == FocusSpRespawn) { if (_spRespawn.Length > 0) _spRespawn = _spRespawn[..^1]; }
        else if (_focus == FocusSpRadius) { if (_spRadius.Length > 0) _spRadius = _spRadius[..^1]; }
        else if (_focus == FocusSpXp) { if (_spXp.Length > 0) _spXp = _spXp[..^1]; }
        else if (_focus == FocusNpcModelPath) { if (_npcModelPath.Length > 0) _npcModelPath = _npcModelPath[..^1]; }
        else if (_focus == FocusEnemyModelPath) { if (_enemyModelPath.Length > 0) _enemyModelPath = _enemyModelPath[..^1]; }
        else if (_focus == FocusForgeModelPath) { if (_forgeModelPath.Length > 0) _forgeModelPath = _forgeModelPath[..^1]; }
        else if (_focus == FocusPropModelPath) { if (_propModelPath.Length > 0) _propModelPath = _propModelPath[..^1]; }
        else if (_focus == FocusBuildModelPath) { if (_buildModelPath.Length > 0) _buildModelPath = _buildModelPath[..^1]; }
        else if (_focus == FocusNpcName) { if (_npcName.Length > 0) _npcName = _npcName[..^1]; }
        else if (_focus == FocusNpcTalk) { if (_npcTalk.Length > 0) _npcTalk = _npcTalk[..^1]; }
        else if (_focus == FocusNpcPre) { if (_npcPre.Length > 0) _npcPre = _npcPre[..^1]; }
        else if (_focus == FocusNpcActive) { if (_npcActive.Length > 0) _npcActive = _npcActive[..^1]; }
        else if (_focus == FocusNpcDone) { if (_npcDone.Length > 0) _npcDone = _npcDone[..^1]; }
        else if (_focus == FocusNpcAfter) { if (_npcAfter.Length > 0) _npcAfter = _npcAfter[..^1]; }
        else if (_focus == FocusQuestName) { if (_questName.Length > 0) _questName = _questName[..^1]; }
        else if (_focus == FocusQuestTarget) { if (_questTarget.Length > 0) _questTarget = _questTarget[..^1]; }
        else if (_focus == FocusQuestCount) { if (_questCount.Length > 0) _questCount = _questCount[..^1]; }
        else if (_focus == FocusQuestXp) { if (_questXp.Length > 0) _questXp = _questXp[..^1]; }
        else if (_focus == FocusQuestGold) { if (_questGold.Length > 0) _questGold = _questGold[..^1]; }
        else if (_focus == FocusQuestLevel) { if (_questLevel.Length > 0) _questLevel = _questLevel[..^1]; }
        else if (_focus == FocusQuestDesc) { if (_questDesc.Length > 0) _questDesc = _questDesc[..^1]; }
        else if (_focus == FocusQuestPre) { if (_questPre.Length > 0) _questPre = _questPre[..^1]; }
        else if (_focus == FocusQuestActive) { if (_questActive.Length > 0) _questActive = _questActive[..^1]; }
        else if (_focus == FocusQuestDone) { if (_questDone.Length > 0) _questDone = _questDone[..^1]; }
        else if (_focus == FocusQuestGive) { if (_questGive.Length > 0) _questGive = _questGive[..^1]; }
        else if (_focus == FocusQuestTurn) { if (_questTurn.Length > 0) _questTurn = _questTurn[..^1]; }
        else if (_focus == FocusQuestReward) { if (_questReward.Length > 0) _questReward = _questReward[..^1]; }
        else if (_focus == FocusBuildQuery)
        { if (_buildQuery.Length > 0) { _buildQuery = _buildQuery[..^1]; _buildScroll = 0; } }
        else if (_focus == FocusPortalName) { if (_portalName.Length > 0) _portalName = _portalName[..^1]; }
        else if (_focus >= DayNightFieldBase && _focus <= DayNightFieldBase + 1)
        {
            // The range admits exactly two ids. An offset of 0 means the day-length field, and an
            // offset of 1 means the night-length field.
            int f = _focus - DayNightFieldBase;
            // Reading the chosen string into a local lets one trim serve both fields. Strings are
            // immutable, so the field itself does not change until it is assigned again.
            var t = f == 0 ? _dayLen : _nightLen;
            // Trimming `t` alone would lose the edit, so the new string is written back to
            // whichever field `f` picked. For example, with `f` = 1 and `_nightLen` = "120`,
            // `_nightLen` becomes "12". Nothing is written when the chosen field is already empty.
            if (t.Length > 0) { t = t[..^1]; if (f == 0) _dayLen = t; else _nightLen = t; }
        }
        else if (_focus == FocusFadeLen) { if (_fadeLen.Length > 0) _fadeLen = _fadeLen[..^1]; }
        else if (_focus == FocusLightRange) { if (_lightRange.Length > 0) _lightRange = _lightRange[..^1]; }
        else if (_focus == FocusLightBright) { if (_lightBright.Length > 0) _lightBright = _lightBright[..^1]; }
        // Item-forge stat fields.
        else if (_focus == FocusForgeName) { if (_forgeName.Length > 0) _forgeName = _forgeName[..^1]; }
        else if (_focus == FocusForgeDamage) { if (_forgeDamage.Length > 0) _forgeDamage = _forgeDamage[..^1]; }
        else if (_focus == FocusForgeArmor) { if (_forgeArmor.Length > 0) _forgeArmor = _forgeArmor[..^1]; }
        else if (_focus == FocusForgeStr) { if (_forgeStr.Length > 0) _forgeStr = _forgeStr[..^1]; }
        else if (_focus == FocusForgeDex) { if (_forgeDex.Length > 0) _forgeDex = _forgeDex[..^1]; }
        else if (_focus == FocusForgeAgi) { if (_forgeAgi.Length > 0) _forgeAgi = _forgeAgi[..^1]; }
        else if (_focus == FocusForgeVit) { if (_forgeVit.Length > 0) _forgeVit = _forgeVit[..^1]; }
        else if (_focus == FocusForgeInt) { if (_forgeInt.Length > 0) _forgeInt = _forgeInt[..^1]; }
        else if (_focus == FocusForgeWis) { if (_forgeWis.Length > 0) _forgeWis = _forgeWis[..^1]; }
        else if (_focus == FocusForgeMagic) { if (_forgeMagic.Length > 0) _forgeMagic = _forgeMagic[..^1]; }
        else if (_focus == FocusForgeCrit) { if (_forgeCrit.Length > 0) _forgeCrit = _forgeCrit[..^1]; }
        else if (_focus == FocusForgeHaste) { if (_forgeHaste.Length > 0) _forgeHaste = _forgeHaste[..^1]; }
        else if (_focus == FocusForgeStrBonus) { if (_forgeStrBonus.Length > 0) _forgeStrBonus = _forgeStrBonus[..^1]; }
        else if (_focus == FocusForgeLevel) { if (_forgeLevel.Length > 0) _forgeLevel = _forgeLevel[..^1]; }
        else if (_focus == FocusForgeCost) { if (_forgeCost.Length > 0) _forgeCost = _forgeCost[..^1]; }
        else if (_focus == FocusForgeSell) { if (_forgeSell.Length > 0) _forgeSell = _forgeSell[..^1]; }
        else if (_focus == FocusTexName) { if (_texName.Length > 0) _texName = _texName[..^1]; }
        else if (_focus == FocusMobHp) { if (_mobHp.Length > 0) _mobHp = _mobHp[..^1]; }
        else if (_focus == FocusMobDmg) { if (_mobDmg.Length > 0) _mobDmg = _mobDmg[..^1]; }
        else if (_focus == FocusMobArm) { if (_mobArm.Length > 0) _mobArm = _mobArm[..^1]; }
        else if (_focus == FocusDropSearch) { if (_dropSearch.Length > 0) { _dropSearch = _dropSearch[..^1]; _dropPickScroll = 0; } }
        else if (_focus == FocusMobGear) { if (_mobGear.Length > 0) _mobGear = _mobGear[..^1]; }
        else if (_focus == FocusMobGoldMin) { if (_mobGoldMin.Length > 0) _mobGoldMin = _mobGoldMin[..^1]; }
        else if (_focus == FocusMobGoldMax) { if (_mobGoldMax.Length > 0) _mobGoldMax = _mobGoldMax[..^1]; }
        else if (_focus == FocusMobGoldChance) { if (_mobGoldChance.Length > 0) _mobGoldChance = _mobGoldChance[..^1]; }
        else if (_focus == FocusShopItem) { if (_shopItem.Length > 0) _shopItem = _shopItem[..^1]; }
        else if (_focus == FocusShopPrice) { if (_shopPrice.Length > 0) _shopPrice = _shopPrice[..^1]; }
        else if (_focus == FocusQuestReq) { if (_questReq.Length > 0) _questReq = _questReq[..^1]; }
        else if (_focus == FocusRegionName) { if (_regionName.Length > 0) _regionName = _regionName[..^1]; }
        else if (_focus == FocusRegionRadius) { if (_regionRadius.Length > 0) _regionRadius = _regionRadius[..^1]; }
        else if (_focus == FocusRegionWeatherDuration) { if (_regionWeatherDuration.Length > 0) _regionWeatherDuration = _regionWeatherDuration[..^1]; }
        else if (_focus == FocusTradeCopper) { if (_tradeCopper.Length > 0) _tradeCopper = _tradeCopper[..^1]; }
        else if (_focus == FocusAuctionQuery) { if (_auctionQuery.Length > 0) { _auctionQuery = _auctionQuery[..^1]; _auctionScroll = 0; } }
        else if (_focus == FocusAuctionStart) { if (_auctionStart.Length > 0) _auctionStart = _auctionStart[..^1]; }
        else if (_focus == FocusAuctionBuyout) { if (_auctionBuyout.Length > 0) _auctionBuyout = _auctionBuyout[..^1]; }
        else if (_focus == FocusAuctionBid) { if (_auctionBidAmount.Length > 0) _auctionBidAmount = _auctionBidAmount[..^1]; }
        else if (_focus == FocusSocketModel) { if (_socketModel.Length > 0) _socketModel = _socketModel[..^1]; }
        else if (_focus == FocusSocketItemQuery)
        {
            // Only the query text is shortened in this branch. No scroll value is changed here,
            // unlike the build, auction and drop-search queries above.
            if (_socketItemQuery.Length > 0) _socketItemQuery = _socketItemQuery[..^1];
        }
        else if (_focus >= DropFieldBase) // Per-drop percent fields.
        {
            // Any focus value at or above `DropFieldBase` that no earlier branch matched lands
            // here. The range has no upper bound, so later range checks only ever see values below
            // `DropFieldBase`. The offset is handed to `DropRowAt` to find the matching drop row.
            var dr = DropRowAt(_focus - DropFieldBase);
            // `DropRowAt` can yield null, for example when the offset points past the existing
            // rows, so the row is checked before its `Chance` text is read. A missing row or an
            // empty chance leaves everything unchanged. Otherwise the row's string is trimmed in
            // place on that row object.
            if (dr != null && dr.Chance.Length > 0) dr.Chance = dr.Chance[..^1];
        }
        else if (_focus >= SocketFieldBase && _focus < 319)
        {
            // The range runs from `SocketFieldBase` up to, but not including, 319, and the offset
            // indexes `_socketText` directly. For example, focus `SocketFieldBase + 2` trims
            // `_socketText[2]`. Values in this range are only reached when they are below
            // `DropFieldBase`, because the drop branch is tested first.
            if (_socketText[_focus - SocketFieldBase].Length > 0)
                _socketText[_focus - SocketFieldBase] = _socketText[_focus - SocketFieldBase][..^1];
        }
    }
}
