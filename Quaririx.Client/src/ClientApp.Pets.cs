/*
 * Draws the client's pet interface: a command bar for the active pet, a summon progress bar, a
 * fading unlock banner and a scrollable pet collection window. Each method returns early when its
 * state is missing (no active pet, not summoning, banner timer run out, roster not yet received),
 * so all of them can be called every frame. Button clicks become PetCommand or PetSummon packets
 * sent through Send. The collection reads the roster together with the content pet definitions,
 * and it keeps its scroll state in _petScroll and _petMaxScroll, which are clamped again on every
 * draw.
 */
using System.Drawing;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using SharpGLTF.Schema2;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
	private void DrawPetCommandBar()
	{
		PetStateDto? pet = ActivePet;
		if (pet == null)
		{
			return;
		}
		// The default bar is 192 wide, centred horizontally and 132 above the bottom; PanelRect
		// gives the rectangle actually drawn under the "petcmd" key, and the whole panel doubles
		// as its drag handle.
		Rect bar = new(UiWidth * 0.5f - 96f, UiHeight - 132f, 192f, 44f);
		Rect panel = PanelRect("petcmd", bar);
		_renderer.Fill(panel.X, panel.Y, panel.W, panel.H, new Vector4(0.05f, 0.045f, 0.06f, 0.88f));
		Frame(panel, new Vector4(Gold.X, Gold.Y, Gold.Z, 0.85f), 2f);
		PanelDragHandle("petcmd", panel, panel);
		// The dead check happens on the client, so a click on a fallen pet only shows a floater
		// and sends no packet.
		bool petDead = pet.Dead;
		if (Button("pet-attack", new Rect(panel.X + 6f, panel.Y + 7f, 88f, 30f), "Attack"))
		{
			if (petDead)
			{
				AddFloater("Your pet has fallen.", new Vector4(0.95f, 0.45f, 0.4f, 1f));
			}
			else
			{
				Send(PacketType.PetCommand, new PetCommandRequest { Command = "attack" });
			}
		}
		if (Button("pet-return", new Rect(panel.X + panel.W - 94f, panel.Y + 7f, 88f, 30f), "Return"))
		{
			if (petDead)
			{
				AddFloater("Your pet has fallen.", new Vector4(0.95f, 0.45f, 0.4f, 1f));
			}
			else
			{
				Send(PacketType.PetCommand, new PetCommandRequest { Command = "return" });
			}
		}
		// Tooltip lines are queued only while the mouse is over the bar.
		if (panel.Contains(UiMouse.X, UiMouse.Y))
		{
			TipLines.Add(_tip, ("Pet commands", Gold));
			TipLines.Add(_tip, ("Attack  order the pet to attack your target", Dim));
			TipLines.Add(_tip, ("Return  stop fighting and come back", Dim));
			TipLines.Add(_tip, ("Drag the bar to move it", Dim));
		}
	}

	private void DrawSummonBar()
	{
		if (_localPlayer == null || !_localPlayer.Summoning)
		{
			return;
		}
		// An empty SummonPetName falls back to a generic label.
		string label = _localPlayer.SummonPetName.Length > 0 ? $"Calling {_localPlayer.SummonPetName}..." : "Calling your pet...";
		float barW = 320f;
		float x = (UiWidth - barW) * 0.5f;
		float y = UiHeight - 148f;
		_renderer.Fill(x, y, barW, 22f, new Vector4(0.05f, 0.05f, 0.06f, 0.9f));
		Frame(new Rect(x, y, barW, 22f), new Vector4(0.55f, 0.85f, 0.6f, 1f), 2f);
		Bar(x + 3f, y + 3f, barW - 6f, 16f, _localPlayer.SummonProgress, new Vector4(0.45f, 0.85f, 0.55f, 1f));
		_renderer.Text(x + (barW - _renderer.TextWidth(label)) * 0.5f, y + 7f, label, Ink);
	}

	private void DrawPetUnlockBanner()
	{
		if (_petUnlockedLeft <= 0f || _petUnlockedBanner.Length == 0)
		{
			return;
		}
		// The banner stays fully opaque until less than 1.15 remains on the timer, then fades
		// linearly; with 0.575 left, alpha is 0.5.
		float alpha = Math.Clamp(_petUnlockedLeft / 1.15f, 0f, 1f);
		float y = UiHeight * 0.34f;
		string line = _petUnlockedBanner;
		float titleW = _renderer.TextWidth("PET UNLOCKED", 3f);
		float nameW = _renderer.TextWidth(line, 2f);
		float tipW = _renderer.TextWidth("Open the pet collection to summon it.", 1f);
		// The box is as wide as the widest of the three lines at their own text scales, plus 48 of
		// padding on each side.
		float w = MathF.Max(titleW, MathF.Max(nameW, tipW)) + 96f;
		float x = (UiWidth - w) * 0.5f;
		_renderer.Fill(x, y, w, 108f, new Vector4(0.02f, 0.04f, 0.03f, 0.88f * alpha));
		Frame(new Rect(x, y, w, 108f), new Vector4(0.45f, 0.9f, 0.55f, alpha), 2f);
		_renderer.Fill(x + 18f, y + 48f, w - 36f, 1f, new Vector4(0.45f, 0.9f, 0.55f, 0.55f * alpha));
		_renderer.Text(x + (w - titleW) * 0.5f, y + 12f, "PET UNLOCKED", new Vector4(0.5f, 0.95f, 0.6f, alpha), 3f);
		_renderer.Text(x + (w - nameW) * 0.5f, y + 58f, line, new Vector4(Ink.X, Ink.Y, Ink.Z, alpha), 2f);
		_renderer.Text(x + (w - tipW) * 0.5f, y + 84f, "Open the pet collection to summon it.", new Vector4(0.72f, 0.86f, 0.74f, alpha));
	}

	private void DrawPetCollection()
	{
		// Players of any class other than ranger see only the explanatory text, never the roster.
		bool ranger = _localPlayer != null && _localPlayer.ClassId == "ranger";
		Rect full = new(UiWidth * 0.5f - 240f, UiHeight * 0.5f - 190f, 480f, 380f);
		Rect panel = PanelRect("pets", full);
		Panel(panel, "Pet Collection");
		PanelDragHandle("pets", panel, PanelTitleRect(panel));
		if (Button("pets-close", new Rect(panel.X + panel.W - 30f, panel.Y + 4f, 24f, 20f), "x"))
		{
			// Closing clears the open flag and focus, then returns before anything else is drawn.
			_petOpen = false;
			_focus = -1;
			return;
		}
		float y = panel.Y + 42f;
		if (!ranger)
		{
			_renderer.Text(panel.X + 20f, y, "Only the ranger class may call and command pets.", new Vector4(0.85f, 0.55f, 0.5f, 1f));
			_renderer.Text(panel.X + 20f, y + 20f, "Visit a Pet Master to buy a whistle.", Dim);
			return;
		}
		// A null roster means it has not arrived yet, so a placeholder is shown.
		if (_petRoster == null)
		{
			_renderer.Text(panel.X + 20f, y, "Reading your pets...", Dim);
			return;
		}
		_renderer.Text(panel.X + 20f, y, $"Unlocked  {_petRoster.Owned.Count} / {_content.Pets.Count}", Dim);
		y += 24f;
		if (_petRoster.Owned.Count == 0)
		{
			_renderer.Text(panel.X + 20f, y, "You have no pets yet.", ParchmentInk);
			_renderer.Text(panel.X + 20f, y + 20f, "Buy a whistle from a Pet Master to unlock your first companion.", Dim);
			return;
		}
		// List viewport — clipped, with a scrollbar.
		float contentBottom = panel.Y + panel.H - 10f;
		Rect view = new(panel.X + 6f, y, panel.W - 12f, MathF.Max(60f, contentBottom - y));
		_petRect = view;
		// Each row is 52 tall with a 4 gap, a 56 stride, plus 6 of padding; 5 pets give 286, so a
		// 200-high view allows 86 of scroll.
		int total = (int)MathF.Ceiling(_petRoster.Owned.Count * 56f + 6f);
		_petMaxScroll = Math.Max(0, total - (int)view.H);
		// Clamping keeps the offset valid after the roster shrinks or the view changes size.
		_petScroll = Math.Clamp(_petScroll, 0, _petMaxScroll);
		_hotClip = view;
		// UI queued so far is flushed before the clip is pushed, so only the rows are drawn under
		// the list clip.
		_renderer.FlushUi();
		_renderer.PushClip(view.X, view.Y, view.W, view.H);
		// Rows start 4 below the view top and move up by the scroll offset.
		float rowY = view.Y + 4f - _petScroll;
		foreach (PetRosterEntryDto entry in _petRoster.Owned)
		{
			// The active pet is matched without regard to case.
			bool active = entry.TemplateId.Equals(_petRoster.ActivePetId, StringComparison.OrdinalIgnoreCase);
			Rect row = new(view.X + 4f, rowY, view.W - 12f, 52f);
			Hot("petrow:" + entry.TemplateId, row);
			_renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.06f, 0.055f, 0.07f, 0.85f));
			Frame(row, active ? new Vector4(0.45f, 0.8f, 0.5f, 0.8f) : new Vector4(0.28f, 0.24f, 0.16f, 0.8f));
			if (row.Contains(UiMouse.X, UiMouse.Y))
			{
				_renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.12f, 0.1f, 0.07f, 0.35f));
			}
			Rect portrait = new(row.X + 4f, row.Y + 4f, 44f, 44f);
			// The roster entry's own icon is preferred; otherwise DrawPetPortrait falls back to
			// the definition icon.
			if (_renderer.HasIcon(entry.Icon))
			{
				_renderer.BlitIcon(entry.Icon, portrait.X, portrait.Y, portrait.W, portrait.H);
			}
			else
			{
				DrawPetPortrait(portrait, entry.TemplateId);
			}
			float textX = portrait.X + portrait.W + 8f;
			float btnX = row.X + row.W - 84f - 4f;
			float colX = textX + 150f;
			// The XP column keeps at least 60 of width, even when the row is narrow.
			float barW = MathF.Max(60f, btnX - colX - 8f);
			string title = Fit(entry.Name + "  " + entry.Level, colX - textX - 6f, 2f);
			_renderer.Text(textX, row.Y + 7f, title, active ? new Vector4(0.55f, 0.95f, 0.6f, 1f) : Ink, 2f);
			string role = Fit(PetRole(entry.TemplateId), colX - textX - 6f);
			_renderer.Text(textX, row.Y + 27f, role, Dim);
			_renderer.Text(colX, row.Y + 7f, Fit("Level " + entry.Level + "  " + PetXpText(entry), barW), Dim);
			// A XpToNext of zero or less is treated as maxed, giving a full bar that matches the
			// "max" text from PetXpText.
			float frac = entry.XpToNext <= 0 ? 1f : Math.Clamp((float)entry.Xp / entry.XpToNext, 0f, 1f);
			Bar(colX, row.Y + 22f, barW, 8f, frac, new Vector4(0.55f, 0.35f, 0.9f, 1f));
			string primary = active ? "Dismiss" : "Summon";
			if (Button("petsummon:" + entry.TemplateId, new Rect(btnX, row.Y + 11f, 84f, 30f), primary))
			{
				_petPick = entry.TemplateId;
				// The active row sends "unsummon" with no template; any other row sends "summon"
				// with its own template, and _petPick records which row was clicked.
				Send(PacketType.PetSummon, active
					? new PetSummonRequest { Action = "unsummon" }
					: new PetSummonRequest { Action = "summon", TemplateId = entry.TemplateId });
			}
			rowY += 56f;
		}
		// A second flush before PopClip ensures the queued rows are drawn while the clip still
		// applies.
		_renderer.FlushUi();
		_renderer.PopClip();
		_hotClip = default;
		if (_petMaxScroll > 0)
		{
			// The thumb is sized by the visible share of the content, with a minimum of 24; a view
			// of 200 with max scroll 86 gives about 140.
			float thumbH = MathF.Max(24f, view.H * view.H / (view.H + _petMaxScroll));
			// The thumb moves along the track in proportion to _petScroll / _petMaxScroll.
			float thumbY = view.Y + (view.H - thumbH) * ((float)_petScroll / _petMaxScroll);
			_renderer.Fill(view.X + view.W - 6f, view.Y, 5f, view.H, new Vector4(0.14f, 0.11f, 0.07f, 1f));
			_renderer.Fill(view.X + view.W - 6f, thumbY, 5f, thumbH, Gold);
		}
	}

	private static string PetXpText(PetRosterEntryDto entry) =>
		entry.XpToNext > 0 ? $"{entry.Xp} / {entry.XpToNext} xp" : "max";

	private string PetRole(string templateId)
	{
		if (!_content.Pets.TryGetValue(templateId, out PetDef? def))
		{
			return "";
		}
		// An unknown template gives an empty role; an empty PetType gives "Companion"; otherwise
		// the first letter is upper-cased.
		return def.PetType.Length == 0 ? "Companion" : char.ToUpperInvariant(def.PetType[0]) + def.PetType[1..];
	}

	private void DrawPetPortrait(Rect view, string templateId)
	{
		// The dark fill is drawn first, so the square still shows when there is no definition or
		// its icon is empty.
		_renderer.Fill(view.X, view.Y, view.W, view.H, new Vector4(0.07f, 0.07f, 0.08f, 1f));
		if (_content.Pets.TryGetValue(templateId, out PetDef? def) && def.Icon.Length > 0)
		{
			_renderer.BlitIcon(def.Icon, view.X, view.Y, view.W, view.H);
		}
	}
}
