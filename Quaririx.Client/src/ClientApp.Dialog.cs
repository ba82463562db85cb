/*
 * Draws the client's dialog-style panels each frame in immediate mode: the dungeon entry or return
 * prompt, the full-screen travel cover, the NPC dialog with its quest, shop, training, profession,
 * auction and guild sections, the corpse loot window, a greyed button helper and the scrolling
 * loot-roll list. Each draw method returns early when its state field (_dungeon, _loadingActive,
 * _dialog, _loot, _rolls) is empty, lays out content top-down with a running y, and sends a
 * request packet when a Button call reports a click. Scroll offsets are clamped again on every
 * frame. The list rects (_trainRect, _patternRect, _rollRect) are stored as mouse wheel targets.
 */
using System;
using System.Linq;
using System.Numerics;
using Quaririx.Shared;
namespace Quaririx.Client; internal sealed partial class ClientApp{void DrawDungeonDialog(){if(_dungeon is null)return;var leaving=_dungeon.IsReturn;const float ph=260f;float py=Math.Max(16f,(UiHeight-ph)*.5f);var r=new Rect(UiWidth*.5f-280f,py,560f,ph);if(_renderer.HasFrame("quest")){_renderer.BlitFrame("quest",r.X,r.Y,r.W,r.H,40f);Hot("panel",r);}else Panel(r,leaving?"Return":_dungeon.Name);float x=r.X+40f,w=r.W-80f;_renderer.Text(x,r.Y+28,leaving?"Return to the outside world?":_dungeon.Name,ParchmentInk,2f);float y=r.Y+68;if(leaving)y=DrawWrapped("The portal leads back to where you entered.",x,y,w,ParchmentDim,1f);else{if(_dungeon.Description.Length>0)y=DrawWrapped(_dungeon.Description,x,y,w,ParchmentDim,1f);y+=8f;bool strongEnough=(_localPlayer?.Level??0)>=_dungeon.RequiredLevel;var lvlText=$"Level required: {_dungeon.RequiredLevel}";_renderer.Text(x,y,lvlText,strongEnough?ParchmentInk:new Vector4(.62f,.16f,.12f,1),1f);y+=22f;_renderer.Text(x,y,$"Recommended level: {_dungeon.RecommendedLevel}",ParchmentDim,1f);y+=22f;if(!strongEnough)_renderer.Text(x,y,"You are not strong enough to enter.",new Vector4(.62f,.16f,.12f,1),1f);}
// Travel and Cancel share this row, 56 units above the panel bottom. Travel sends Op 2 for a
// return prompt and Op 1 otherwise, then clears _dungeon so the prompt is not drawn next frame.
var by=r.Y+r.H-56;
// A player below the required level sees a disabled Travel button rather
// than one that can only report refusal.
if(!leaving&&(_localPlayer?.Level??0)<_dungeon.RequiredLevel){var disabled=new Rect(r.X+r.W*.5f-210f,by,200f,32f);_renderer.Fill(disabled.X,disabled.Y,disabled.W,disabled.H,new Vector4(.1f,.09f,.08f,1));Frame(disabled,new Vector4(.4f,.36f,.3f,1),2f);var dlabel="Travel";var dtw=_renderer.TextWidth(dlabel,1f);_renderer.Text(disabled.X+(disabled.W-dtw)*.5f,disabled.Y+12f,dlabel,new Vector4(.45f,.42f,.38f,1),1f);}
else if(Button("dungeon-travel",new Rect(r.X+r.W*.5f-210f,by,200f,32f),"Travel")){Send(PacketType.DungeonRequest,new DungeonRequest{DungeonId=_dungeon.Id,Op=(byte)(leaving?2:1)});_dungeon=null;}
// Cancel sends Op 3 for the same dungeon id and closes the prompt the same way as Travel.
if(Button("dungeon-cancel",new Rect(r.X+r.W*.5f+10f,by,200f,32f),"Cancel")){Send(PacketType.DungeonRequest,new DungeonRequest{DungeonId=_dungeon.Id,Op=3});_dungeon=null;}}
// Full-screen cover shown while traveling: title, progress bar and a flavour line.
void DrawLoadingScreen(){if(!_loadingActive)return;var alpha=1f;if(_loadingFadeOut>=0)alpha=Math.Clamp(_loadingFadeOut/LoadingFadeOut,0f,1f);_renderer.Fill(0,0,UiWidth,UiHeight,new Vector4(0,0,0,MathF.Min(1f,alpha*1.25f)));if(_renderer.HasCover)_renderer.DrawCover();_renderer.Fill(0,0,UiWidth,UiHeight,new Vector4(0,0,0,.35f*alpha));
// An empty title falls back to "Traveling", centred at scale 4. It fades with the same alpha as
// the backdrop above. Because that backdrop uses alpha*1.25, it stays fully black until alpha
// drops below 0.8.
var title=_loadingTitle.Length==0?"Traveling":_loadingTitle;var tw=_renderer.TextWidth(title,4f);_renderer.Text((UiWidth-tw)*.5f,UiHeight*.32f,title,new Vector4(Gold.X,Gold.Y,Gold.Z,alpha),4f);
// Progress bar: a framed trough with a gold fill.
var barW=MathF.Min(520f,UiWidth*.6f);var barX=(UiWidth-barW)*.5f;var barY=UiHeight*.72f;_renderer.Fill(barX-2f,barY-2f,barW+4f,22f,new Vector4(.1f,.08f,.06f,.85f*alpha));_renderer.Fill(barX,barY,barW*Math.Clamp(_loadingProgress,0,1),18f,new Vector4(Gold.X,Gold.Y,Gold.Z,.9f*alpha));Frame(new Rect(barX-2f,barY-2f,barW+4f,22f),new Vector4(Gold.X,Gold.Y,Gold.Z,alpha),1f);
// World flavour line.
if(_loadingTip.Length>0){var tipW=_renderer.TextWidth(_loadingTip,1f);_renderer.Text((UiWidth-tipW)*.5f,barY+40f,_loadingTip,new Vector4(.9f,.86f,.76f,alpha));}}
// Modeless NPC dialog; options reply with a second packet, server-validated.
void DrawDialog()
{
    if (_dialog is null)
    {
        return;
    }
    // The panel grows taller for a long shop list so the wares are not cut
    // off by the fixed box.
    var panelH = _dialog.Shop.Count > 8 ? Math.Min(UiHeight - 80f, 180f + _dialog.Shop.Count * 30f) : 460f;
    // The panel is centred vertically but never placed closer than 16 to the top. For example, 12
    // wares on a 700-high UI give height min(620, 180+360)=540 and py=(700-540)/2=80; eight or
    // fewer wares keep the fixed 460.
    var py = Math.Max(16f, (UiHeight - panelH) * 0.5f);
    var r = new Rect(UiWidth * 0.5f - 280f, py, 560f, panelH);
    // When a "quest" frame image exists it is stretched over the panel with a 40-unit border. The
    // rect is also registered as hot under "panel". Otherwise Panel draws the plain box titled
    // with the NPC name.
    if (_renderer.HasFrame("quest"))
    {
        _renderer.BlitFrame("quest", r.X, r.Y, r.W, r.H, 40);
        Hot("panel", r);
    }
    else
    {
        Panel(r, _dialog.Name);
    }

    // The NPC name is drawn at scale 2 over either backdrop.
    _renderer.Text(r.X + 40f, r.Y + 28f, _dialog.Name, ParchmentInk, 2f);
    // A small banner line names the pet master's trade; other classes are
    // told it is for rangers only.
    if (_dialog.PetMaster)
    {
        // The ranger test is an exact, case-sensitive match on ClassId. With no local player the
        // banner takes the "ranger only" form in the warning colour.
        var ranger = _localPlayer != null && _localPlayer.ClassId == "ranger";
        var banner = ranger ? "Pet Master" : "Pet Master  (ranger only)";
        _renderer.Text(r.X + 40f, r.Y + 46f, banner, ranger ? ParchmentDim : new Vector4(.72f, .35f, .3f, 1));
    }
    // Reserve room for the quest option buttons so long text draws just above
    // them.
    var optionCount = _dialog.Available.Count + _dialog.Ready.Sum(quest=>quest.Rewards is {Count:>1}? quest.Rewards.Count : 1);
    // Counts the buttons drawn at the bottom: one Accept per available quest, and one per ready
    // quest, or one per reward when it offers more than one. For example, 2 available quests plus
    // one ready quest with 3 rewards give 5 options and optionsH = 16 + 140 + 32 = 188.
    var optionsH = optionCount == 0 ? 0f : 16f + optionCount * 28f + (optionCount - 1) * 8f;
    // bottom is the lowest y that section text may reach. Every section below stops drawing rows
    // before it, so the quest buttons are never covered.
    var bottom = r.Y + r.H - 56f - optionsH;
    float x = r.X + 40f, w = r.W - 80f;
    // DrawWrapped returns the y just below the text it drew, and each section continues from
    // there.
    var y = DrawWrapped(_dialog.Greeting, x, r.Y + 64f, w, ParchmentInk, 2f);
    y += 10f;
    foreach (var quest in _dialog.Available)
    {
        // The check is made before a quest is drawn, so a quest that starts just above the limit
        // may still wrap a little past it.
        if (y > bottom - 20f)
        {
            break;
        }

        y = DrawWrapped(quest.Name, x, y, w, ParchmentInk, 2f);
        y += 6f;
        y = DrawWrapped(quest.Description, x, y, w, ParchmentDim);
        y += 10f;
    }

    // Ready quests continue the same column right after the available ones and use the same
    // 20-unit stop margin.
    foreach (var quest in _dialog.Ready)
    {
        if (y > bottom - 20f)
        {
            break;
        }

        y = DrawWrapped(quest.Name, x, y, w, ParchmentInk, 2f);
        y += 6f;
        // A ready quest with an empty description shows only its name.
        if (quest.Description.Length > 0)
        {
            y = DrawWrapped(quest.Description, x, y, w, ParchmentDim);
        }

        // The note appears only for quests with two or more rewards; those get one button per
        // reward below.
        if (quest.Rewards is { Count: > 1 })
        {
            y += 4f;
            y = DrawWrapped("Choose one reward.", x, y, w, ParchmentInk);
        }

        y += 10f;
    }

    // Wares for sale from this vendor's stock (0 = not a shop, no section).
    if (_dialog.Shop.Count > 0)
    {
        // The Goods heading takes 22 units; each ware row is 28 tall, spaced 30 apart.
        _renderer.Text(x, y, "Goods", ParchmentInk, 2f);
        y += 22f;
        for (var i = 0; i < _dialog.Shop.Count; i++)
        {
            // Shop rows keep a 30-unit margin above bottom, since a row needs its full height.
            if (y > bottom - 30f)
            {
                break;
            }

            var line = _dialog.Shop[i];
            Rect row = new(x, y, w, 28f);
            // Each row is registered as hot by its list index, the same index the Buy request
            // sends.
            Hot($"shop:{i}", row);
            var tx = row.X;
            // The icon is drawn only when the item definition exists, names a non-empty icon and
            // the renderer has that icon loaded. The name then shifts 30 to the right.
            if (_content!.Items.TryGetValue(line.ItemId, out var sdef) && sdef.Icon.Length > 0 && _renderer.HasIcon(sdef.Icon))
            {
                _renderer.BlitIcon(sdef.Icon, row.X, row.Y + 2, 24f, 24f);
                tx += 30;
            }

            // The ware name is coloured by its rarity and fitted to 220 units; the price sits at a
            // fixed offset of 250.
            var (nr, ng, nb) = Rarities.Rgb(line.Rarity);
            _renderer.Text(tx, row.Y + 6, Fit(line.Name, 220f), new Vector4(nr, ng, nb, 1f));
            DrawMoney(row.X + 250, row.Y + 6, line.Price, ParchmentInk);
            _content.Items.TryGetValue(line.ItemId, out var shopDef);
            // An item missing from content counts as not a whistle, so only the level gate can
            // then disable its Buy button.
            var shopWhistle=shopDef?.IsPetWhistle==true;
            var shopRanger=_localPlayer!=null&&_localPlayer.ClassId=="ranger";
            // With no local player needsLevel is false, so a ware for a non-whistle item gets an
            // active Buy button.
            var needsLevel=_localPlayer!=null&&_localPlayer.Level<line.LevelReq;
            // Pet whistles are sold to rangers only; other wares may carry a
            // level gate. Either way the Buy button is greyed out.
            if(shopWhistle&&!shopRanger){_renderer.Text(row.X+row.W-168f,row.Y+6,"Ranger only",new Vector4(.72f,.35f,.3f,1));if(ButtonDisabled($"buy:{i}",new Rect(row.X+row.W-72,row.Y,72,26),"Buy"))AddFloater("Only a ranger may buy a pet whistle.",new Vector4(.95f,.5f,.45f,1));}
            else if(needsLevel){_renderer.Text(row.X+row.W-168f,row.Y+6,$"Level {line.LevelReq}",new Vector4(.72f,.45f,.3f,1));if(ButtonDisabled($"buy:{i}",new Rect(row.X+row.W-72,row.Y,72,26),"Buy"))AddFloater($"Requires level {line.LevelReq}.",new Vector4(.95f,.6f,.4f,1));}
            else if(Button($"buy:{i}",new Rect(row.X+row.W-72,row.Y,72,26),"Buy"))Send(PacketType.BuyRequest,new BuyRequest{NpcId=_dialog.NpcId,Index=i});
            // Hovering anywhere on the row, Buy button included, shows that item's tooltip.
            if(row.Contains(UiMouse.X, UiMouse.Y)) TipItem(line.ItemId, null, true);
            y += 30;
        }
    }

    // Skills the NPC teaches, each needing its level and a copper fee.
    // The list scrolls; its rect is remembered as the mouse wheel target.
    if (_dialog.Skills.Count > 0)
    {
        _renderer.Text(x, y, "Training", ParchmentInk, 2f);
        y += 22f;
        var listY = y;
        // The list is at least 30 tall even when earlier sections have already pushed y past
        // bottom.
        var listH = Math.Max(30, bottom - listY);
        _trainRect = new Rect(x, listY, w, listH);
        // The scroll limit is content height minus visible height. For example, 10 skills are 300
        // units; in a 120-tall list that gives a max scroll of 180, and a list that fits gives 0.
        var maxTrainScroll = (int)Math.Max(0, _dialog.Skills.Count * 30 - listH);
        // The offset is clamped every frame, so a shorter list or a smaller panel cannot leave it
        // past the end.
        _trainScroll = Math.Clamp(_trainScroll, 0, maxTrainScroll);
        var drawTrainY = listY - _trainScroll;
        foreach (var skill in _dialog.Skills)
        {
            // Only rows lying wholly between listY and bottom are drawn, with half a unit of
            // tolerance. Partly visible rows are skipped, not clipped.
            if (drawTrainY >= listY - .5f && drawTrainY + 30 <= bottom + .5f)
            {
                // The level note is shown only for unknown skills. With no local player the skill
                // is treated as out of reach.
                var note = !skill.Known && (_localPlayer == null || _localPlayer.Level < skill.LevelReq)
                         ? $"Level {skill.LevelReq}" : "";
                _renderer.Text(x, drawTrainY + 4f, Fit(skill.Name, 240f, 2), skill.Known ? ParchmentDim : ParchmentInk, 2f);
                // The copper fee shows only when the skill is unknown and the level is met; known
                // skills show neither note nor fee.
                if (note.Length > 0) _renderer.Text(x + 250f, drawTrainY + 6f, note, ParchmentDim, 1f);
                else if (!skill.Known && _localPlayer != null && _localPlayer.Level >= skill.LevelReq) DrawMoney(x+250,drawTrainY+6,skill.Cost,ParchmentDim);
                // The Train button depends only on the CanTrain flag sent with the dialog, not on
                // the level or copper checks above.
                if (skill.CanTrain && Button($"train:{skill.Id}", new Rect(x + w - 100, drawTrainY, 90, 26), "Train"))
                    Send(PacketType.SkillRequest, new SkillRequest { SkillId = skill.Id });
                // The hover row is 108 narrower than the list, so the skill tooltip does not
                // trigger over the Train button column.
                Rect nameRow = new(x,drawTrainY,w-108,30);Hot($"trainskill:{skill.Id}",nameRow);if(nameRow.Contains(UiMouse.X, UiMouse.Y)) TipSkill(skill.Id);
            }
            // y advances for hidden rows too, so each skill keeps its position in scrolled content
            // space.
            drawTrainY += 30;
        }
        if (maxTrainScroll>0)
        {
            // Knob height is visible height squared over content height, at least 18. For example,
            // 120*120/300 = 48.
            var knobHeight=Math.Max(18f,listH*listH/(_dialog.Skills.Count*30));
            // The knob slides over the track's free length in proportion to the scroll. At 90 of
            // 180 it sits (120-48)*0.5 = 36 below listY.
            var knobY=listY+(listH-knobHeight)*((float)_trainScroll/maxTrainScroll);
            _renderer.Fill(_trainRect.X+_trainRect.W-6,listY,6,listH,new Vector4(.14f,.11f,.07f,1));
            _renderer.Fill(_trainRect.X+_trainRect.W-6,knobY,6,knobHeight,Gold);
        }
    }

    // The cooking trainer list returns the y below itself, like the other sections.
    if(_dialog.CookingTrainer){
        // A cooking trainer teaches the dish recipes through its own list.
        y=DrawCookingTrainer(x,w,y,bottom);
    }else if(_dialog.ProfessionTrainer.Length>0){
        // A profession trainer teaches a trade line, not a pattern
        // list: a copper price and Learn / Unlearn for this one NPC's trade.
        _renderer.Text(x,y,"Profession",ParchmentInk,2f);y+=22f;
        // The trade's display name comes from Professions.Name for the trainer's profession id.
        _renderer.Text(x,y,Professions.Name(_dialog.ProfessionTrainer),ParchmentInk,2f);y+=20f;
        if(_dialog.ProfessionKnown)
        {
            // Already learned: offer Unlearn, with a warning, rather than a
            // second Learn.
            _renderer.Text(x,y,"You already know this profession.",ParchmentDim,1f);y+=18f;
            // A click sends the unlearn request at once; the warning is drawn below the button.
            if(Button("prof-unlearn",new Rect(x,y,160,28),"Unlearn")) Send(PacketType.UnlearnProfession,new ProfessionRequest{Op="unlearn",ProfessionId=_dialog.ProfessionTrainer});
            y+=34f;
            _renderer.Text(x,y,"Warning: you will permanently lose all progress.",new Vector4(.95f,.12f,.12f,1),1f);y+=20f;
        }
        else
        {
            // With no local player canAfford is false. The cost is then drawn in red and the Learn
            // button is not drawn at all.
            var canAfford=_localPlayer!=null&&_localPlayer.Copper>=_dialog.ProfessionCost;
            _renderer.Text(x,y,"Cost:",canAfford?ParchmentInk:new Vector4(.85f,.4f,.35f,1),1f);
            // The amount is placed after the width of "Cost: ", trailing space included.
            DrawMoney(x+_renderer.TextWidth("Cost: "),y,_dialog.ProfessionCost,canAfford?ParchmentInk:new Vector4(.85f,.4f,.35f,1));
            y+=18f;
            if(canAfford&&Button("prof-learn",new Rect(x,y,160,28),"Learn")) Send(PacketType.LearnProfession,new ProfessionRequest{Op="learn",ProfessionId=_dialog.ProfessionTrainer});
            y+=34f;
        }
    }

    // Profession recipes from the pattern list. These remain visible while the
    // player knows the trade, even when the NPC is not the profession trainer.
    if(_dialog.ProfessionKnown&&_dialog.Recipes.Count>0){
        // Pattern rows use the same 30-unit row scroll scheme as the training list, with their own
        // offset and rect.
        _renderer.Text(x,y,"Patterns",ParchmentInk,2f);y+=22f;
        var listY=y;
        var listH=Math.Max(30,bottom-listY);
        _patternRect=new Rect(x,listY,w,listH);
        var maxScroll=(int)Math.Max(0,_dialog.Recipes.Count*30-listH);
        _patternScroll=Math.Clamp(_patternScroll,0,maxScroll);
        var drawY=listY-_patternScroll;
        foreach(var recipe in _dialog.Recipes){
            if(drawY>=listY-.5f&&drawY+30<=bottom+.5f){
                Rect row=new(x,drawY,w,30);
                var rowHot=row.Contains(UiMouse.X, UiMouse.Y);
                if(rowHot)
                    _renderer.Fill(row.X,row.Y,row.W,row.H,new Vector4(.55f,.38f,.16f,.18f));
                // The recipe's profession is matched case-insensitively against the player's
                // professions. No player or no match leaves skill null, so the recipe is not
                // eligible.
                var skill=_localPlayer?.Professions
                                .FirstOrDefault(p=>p.Id.Equals(recipe.Profession,StringComparison.OrdinalIgnoreCase));
                var eligible=skill!=null&&skill.Skill>=recipe.SkillReq;
                // The note reads "Known" for learned recipes. It is empty when the skill
                // requirement is met, which shows the cost instead, and otherwise "Skill N".
                var note=recipe.Learned?"Known":eligible?"":$"Skill {recipe.SkillReq}";
                _renderer.Text(x,drawY+4,Fit(recipe.Name,300),recipe.Learned?ParchmentDim:ParchmentInk);
                if(note.Length>0) _renderer.Text(x+310,drawY+6,note,ParchmentDim,1f);
                else if(!recipe.Learned&&eligible) DrawMoney(x+310,drawY+6,recipe.Cost,ParchmentDim);
                if(recipe.CanLearn&&Button($"trainrecipe:{recipe.Id}",new Rect(x+w-100,drawY,90,26),"Learn"))
                    Send(PacketType.LearnRecipe,new ProfessionRequest{Op="learnrecipe",RecipeId=recipe.Id});
                // Hovering a visible row shows the recipe tooltip unless
                // another tooltip is already up.
                if(rowHot&&_tip.Count==0)TipRecipe(recipe);
            }
            drawY+=30;
        }
        // Same knob math as the training list: visible height squared over Recipes.Count*30, at
        // least 18.
        if(maxScroll>0){
            var knobHeight=Math.Max(18f,listH*listH/(_dialog.Recipes.Count*30));
            var knobY=listY+(listH-knobHeight)*((float)_patternScroll/maxScroll);
            _renderer.Fill(_patternRect.X+_patternRect.W-6,listY,6,listH,new Vector4(.14f,.11f,.07f,1));
            _renderer.Fill(_patternRect.X+_patternRect.W-6,knobY,6,knobHeight,Gold);
        }
    }

    // Only an auctioneer NPC offers the auction house.
    if(_dialog.Auctioneer)
    {
        // Opening the auction house is left to OpenAuction; the dialog itself stays as it is.
        _renderer.Text(x,y,"Auction House",ParchmentInk,2f);y+=22f;
        _renderer.Text(x,y,"Buy and sell with everyone on the server.",ParchmentDim,1f);y+=20f;
        if(Button("auction-open",new Rect(x,y,180,28),"Open Auction House")) OpenAuction();
        y+=34f;
    }

    // Guild management lives with the Guild Registrar, not as a hotkey.
    if (_dialog.GuildRegistrar)
    {
        _renderer.Text(x, y, "Guild Registrar", ParchmentInk, 2f);
        y += 22f;
        // A null guild fails this pattern and falls through to the founding form.
        if (_guild is { InGuild: true })
        {
            _renderer.Text(x, y, $"You already belong to {_guild.Name}.", ParchmentDim, 1f);
            y += 20f;
            if (Button("guild-open", new Rect(x, y, 180, 28), "Open Guild"))
            {
                // Opening the guild window clears _dialog and the text focus, then asks for a
                // guild sync. The null check before the quest buttons depends on this.
                _guildOpen = true;
                _dialog = null;
                _focus = -1;
                SendGuild("sync");
            }

            y += 34f;
        }
        else
        {
            _renderer.Text(x, y, "Found a guild. The name must be unique.", ParchmentDim, 1f);
            y += 18f;
            // Founding costs a fixed 1,000,000 copper, checked here against the local player's
            // purse.
            var canAfford = _localPlayer != null && _localPlayer.Copper >= 1_000_000;
            _renderer.Text(x, y, "Cost:", canAfford ? ParchmentInk : new Vector4(.85f, .4f, .35f, 1), 1f);
            DrawMoney(x + _renderer.TextWidth("Cost: "), y, 1_000_000, canAfford ? ParchmentInk : new Vector4(.85f, .4f, .35f, 1));
            y += 20f;
            Field("field:103", new Rect(x, y, 240, 28), _guildCreateField, 103);
            if (canAfford && Button("guild-create", new Rect(x + 248, y, 120, 28), "Create Guild"))
            {
                // The typed name is trimmed. A blank name sends nothing and leaves the field and
                // focus as they were.
                var guildToCreate = _guildCreateField.Trim();
                if (guildToCreate.Length > 0)
                {
                    SendGuild("create", guildToCreate);
                    _guildCreateField = "";
                    _focus = -1;
                }
            }
            // Without the gold there is no Create button, so say why.
            else if (!canAfford)
            {
                _renderer.Text(x + 248, y + 8, "Not enough gold", new Vector4(.85f, .4f, .35f, 1), 1f);
            }

            y += 34f;
        }
    }

    // A guild banker opens the guild vault; a note explains missing
    // membership or permission.
    if (_dialog is { GuildBanker: true })
    {
        _renderer.Text(x, y, "Guild Bank", ParchmentInk, 2f);
        y += 22f;
        // These notes only explain; the Open Guild Bank button below is drawn in every case.
        if (_guild is not { InGuild: true })
        {
            _renderer.Text(x, y, "Join a guild to use its vault.", ParchmentDim, 1f);
            y += 20f;
        }
        else if (!HasGuildPermission(GuildPermission.ManageBank))
        {
            _renderer.Text(x, y, "Only members with the Manage Bank permission may use it.", ParchmentDim, 1f);
            y += 20f;
        }
        if (Button("guildbank-open", new Rect(x, y, 180, 28), "Open Guild Bank"))
        {
            _guildBankOpen = true;
            _focus = -1;
        }
        y += 34f;
    }

    // _dialog can be cleared above by the Open Guild button, so it is checked again before the
    // quest buttons are drawn.
    if (_dialog is null || optionCount == 0)
    {
        return;
    }

    const float btnW = 200f;
    var bx = r.X + (r.W - btnW) * 0.5f;
    // The button stack is anchored 48 above the panel bottom and grows upward. Its top lies 24
    // below bottom, inside the space optionsH reserved.
    float by = r.Y + r.H - 48f - (optionCount * 28 + (optionCount - 1) * 8);
    foreach (var quest in _dialog.Available)
    {
        // The quest id in the button id keeps Accept buttons for different quests distinct.
        if (Button($"accept:{quest.Id}", new Rect(bx, by, btnW, 28), "Accept"))
        {
            Send(PacketType.QuestAccept, new QuestRequest { QuestId = quest.Id });
        }

        by += 36;
    }

    foreach (var quest in _dialog.Ready)
    {
        if (quest.Rewards is { Count: > 1 })
        {
            for (var reward=0;reward<quest.Rewards.Count;reward++)
            {
                // A reward item missing from content is labelled with its raw id.
                var name=_content!.Items.TryGetValue(quest.Rewards[reward],out var def)?def.Name:quest.Rewards[reward];
                Rect option = new(bx,by,btnW,28);
                // Choice carries the reward's index in quest.Rewards.
                if(Button($"turnin:{quest.Id}:{reward}",option,Fit(name,btnW-12f)))Send(PacketType.QuestTurnIn,new QuestRequest{QuestId=quest.Id,Choice=reward});
                if(option.Contains(UiMouse.X, UiMouse.Y))TipItem(quest.Rewards[reward], null, false);
                by+=36;
            }
        }
        else if (Button($"turnin:{quest.Id}", new Rect(bx, by, btnW, 28), "Turn in"))
        {
            // A quest with zero or one reward turns in with Choice 0.
            Send(PacketType.QuestTurnIn, new QuestRequest { QuestId = quest.Id, Choice = 0 });
        }
        // Multi-reward quests already advanced by per reward; every other ready quest advances
        // once here.
        if(quest.Rewards is not {Count:>1})by += 36;
    }
}

// Loot window opened by clicking a corpse: per-item "Take" plus "Take all".
void DrawLoot()
{
    if (_loot is null)
    {
        return;
    }

    // Copper takes its own row, and the window keeps room for at least one row. For example, 3
    // items plus copper give 4 rows and a height of 90+112 = 202.
    var rows = Math.Max(1, _loot.Items.Count + (_loot.Copper > 0 ? 1 : 0));
    // The window sits just right of the screen centre at a fixed width of 260.
    var lr = new Rect(UiWidth * 0.5f + 40, UiHeight * 0.5f - 40, 260, 90 + rows * 28);
    Panel(lr, "Loot");
    var llineY = lr.Y + 40f;
    if (_loot.Copper > 0)
    {
        DrawMoney(lr.X+16,llineY,_loot.Copper,Gold);
        if (Button("loot-gold", new Rect(lr.X + lr.W - 90, llineY - 4, 74, 24), "Take"))
        {
            // The copper row sends Index -1; item rows send their list index, and Take all sends
            // -2.
            Send(PacketType.LootRequest, new LootRequest { CorpseId = _loot.CorpseId, Index = -1 });
        }

        // The copper row is 30 tall, item rows 28.
        llineY += 30;
    }

    for (var i = 0; i < _loot.Items.Count; i++)
    {
        var slot = _loot.Items[i];
        var name = ItemName(slot.ItemId);
        // A stack count is appended only for stacks larger than one.
        if (slot.Count > 1)
        {
            name += $" x{slot.Count}";
        }

        // The item name is coloured via ItemRgb and fitted to 150 units, leaving room for the Take
        // button.
        var (ir, ig, ib) = ItemRgb(slot.ItemId);
        _renderer.Text(lr.X+16,llineY,Fit(name,150),new Vector4(ir,ig,ib,1));
        if (Button($"loot:{i}", new Rect(lr.X + lr.W - 90, llineY - 4, 74, 24), "Take"))
        {
            Send(PacketType.LootRequest, new LootRequest { CorpseId = _loot.CorpseId, Index = i });
        }

        llineY += 28;
    }

    // Take all is pinned 36 above the window bottom, below the last row.
    if (Button("loot-all", new Rect(lr.X + 16, lr.Y + lr.H - 36, lr.W - 32f, 26), "Take all"))
    {
        Send(PacketType.LootRequest, new LootRequest { CorpseId = _loot.CorpseId, Index = -2 });
    }
}

// A greyed-out button: it registers as hot but sends nothing.
void DrawDisabledButton(string id, Rect rect, string label)
{
    // The rect is registered as hot under the id, so it takes part in hover handling like a live
    // button.
    Hot(id, rect);
    _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, new Vector4(.13f, .13f, .14f, 1));
    Frame(rect, new Vector4(.35f, .33f, .3f, 1), 2);
    // The label is centred but kept at least 6 from the left edge. Its y centring assumes text 8
    // units tall.
    var width = _renderer.TextWidth(label);
    _renderer.Text(rect.X + MathF.Max(6, (rect.W - width) * .5f),
                   rect.Y + (rect.H - 8) * .5f, label, new Vector4(.45f, .45f, .45f, 1));
}

/// <summary>
/// Draws every pending loot roll in a draggable window with a clipped, scrollable list of 150-unit
/// rows, each drawn by DrawRollRow.
/// </summary>
void DrawLootRolls()
{
    // Nothing is drawn when _rolls is null or holds no rolls.
    if (_rolls is not {Rolls.Count:>0}) return;
    var r=new Rect(UiWidth*.5f+150,UiHeight*.5f-220,400,430);
    // PanelRect is given the default rect under "lootroll", the same id the drag handle below
    // uses.
    r=PanelRect("lootroll",r);
    if(_renderer.HasFrame("bag")){_renderer.BlitFrame("bag",r.X,r.Y,r.W,r.H,36);}else{_renderer.Fill(r.X,r.Y,r.W,r.H,PanelBg);Frame(r,Gold,2);} 
    _renderer.Text(r.X+36,r.Y+22,"Loot Roll",Gold,2f);
    var n=_rolls.Rolls.Count;
    // The count label stays empty for a single roll.
    _renderer.Text(r.X+r.W-96,r.Y+30,n>1?n+" rolls":"",Dim);
    PanelDragHandle("lootroll",r,ParchmentTitleRect(r));
    // Keep all pending rolls reachable in a fixed-height list. Without this a
    // party can create more entries than fit in the window and cover the world.
    const float rowH=150f;
    var listRect=new Rect(r.X+20,r.Y+58,r.W-40,r.H-74);
    _rollRect=listRect;
    _renderer.Fill(listRect.X,listRect.Y,listRect.W,listRect.H,new Vector4(.05f,.045f,.06f,.35f));
    Frame(listRect,new Vector4(.32f,.27f,.16f,1),1);
    // Scrollable distance is total row height minus the inner list height. For example, the list
    // is 430-74 = 356 tall, so 348 inside; 3 rolls are 450, giving a max scroll of 102.
    var maxScroll=(int)MathF.Max(0,n*rowH-(listRect.H-8));
    _rollScroll=Math.Clamp(_rollScroll,0,maxScroll);
    // While the rows are drawn, hot regions and rendering are both limited to the list rect. Both
    // limits are reset right after.
    _hotClip=listRect;
    _renderer.PushClip(listRect.X,listRect.Y,listRect.W,listRect.H);
    var rowY=listRect.Y+4-_rollScroll;
    for(var i=0;i<n;i++){var roll=_rolls.Rolls[i];var rr=new Rect(listRect.X+4,rowY,listRect.W-12,rowH-6);DrawRollRow(roll,rr);rowY+=rowH;}
    _renderer.PopClip();
    _hotClip=default;
    // The knob is the track height squared over track plus scroll range, at least 24. For example,
    // 348*348/450 is about 269, and it slides over the remaining 79 in proportion to the scroll.
    if(maxScroll>0){var sbH=listRect.H-8;var knob=MathF.Max(24f,sbH*sbH/(sbH+maxScroll));var knobY=listRect.Y+4+(sbH-knob)*((float)_rollScroll/maxScroll);_renderer.Fill(listRect.X+listRect.W-6,listRect.Y+4,3,sbH,new Vector4(.08f,.07f,.08f,1));_renderer.Fill(listRect.X+listRect.W-6,knobY,3,knob,new Vector4(.62f,.5f,.24f,1));}
}

}
