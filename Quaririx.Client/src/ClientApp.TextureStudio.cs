/*
 * Builds part of an immediate-mode client interface: wall placement from a ground drag, a 32×32
 * texture painter, and the login, realm, character and sign-editor screens. Each Draw method
 * redraws its widgets every frame, and Button, Hot and Field register ids that hit-testing matches
 * against. The painter keeps 1024 packed 0xRRGGBB cells in _texPaint, where 0 means empty.
 * StampTex routes each sampled cell to a tool, and every shape painter writes through Blot, which
 * clips to the grid and an optional filter. Line, box, oval and gradient strokes share _texSnap
 * and _texAnchor, so each sample redraws the whole mark from the pre-drag buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LiteNetLib;
using LiteNetLib.Utils;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // Releasing with a wall tool places the span the drag traced.
    private void FinishWall(float x, float z)
    {
        // A release with no drag in progress places nothing.
        if (!_wallDrag)
        {
            return;
        }

        // The flag is cleared before sending, so a repeated release for the same drag does
        // nothing.
        _wallDrag = false;
        WallSpan(x, z, out var centerX, out var centerZ, out var yaw, out var length);
        // Numbers go out as invariant-culture text, so a locale that writes decimal commas still
        // sends "4.20" rather than "4,20". Length keeps two decimals and lift up to three.
        Send(PacketType.GmRequest, new GmRequest
        {
            Op = "building",
            A = "wall",
            B = yaw.ToString(System.Globalization.CultureInfo.InvariantCulture),
            C = length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            D = _placeLift.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            X = centerX,
            Z = centerZ
        });
    }

    // Turns the traced span into a wall's centre, facing and length.
    private void WallSpan(float x, float z, out float cx, out float cz, out float yaw, out float length)
    {
        // The point where the drag began is the wall's anchor, and all measurements start from it.
        float ax = _shapeX;
        float az = _shapeZ;
        // Only placements near ground level snap the release point. A lifted placement keeps the
        // raw cursor position.
        if (_placeLift < 0.15f)
        {
            SnapPlace(ref x, ref z);
        }

        float dx = x - ax;
        float dz = z - az;
        float run = MathF.Sqrt(dx * dx + dz * dz);
        if (run < 0.6f)
        {
            // Releasing where the drag began is a click, not a wall: keep the current facing rather
            // than guessing a direction out of sub-unit jitter.
            yaw = _snap ? MathF.Round(YawNow() / (MathF.PI / 2f)) * (MathF.PI / 2f) : YawNow();
            // The centre sits half a length ahead along the facing, so the wall starts at the
            // anchor. For yaw 0, anchor (10, 5) and snapped length 4, the centre is (12, 5).
            length = _snap ? 4f : 4.2f;
            cx = ax + MathF.Cos(yaw) * length * 0.5f;
            cz = az + MathF.Sin(yaw) * length * 0.5f;
            return;
        }

        // Atan2(dz, dx) measures the angle from +X toward +Z, matching the Cos/Sin pair used to
        // place the centre.
        yaw = MathF.Atan2(dz, dx);
        var ux = dx / run;
        var uz = dz / run;
        if (_snap)
        {
            const float right = MathF.PI / 2f;
            // Snapping rounds to the nearest quarter turn. The length is the drag projected onto
            // that axis, rounded to whole units and clamped to 1–48. For dx 5 and dz 1, yaw 0.197
            // rounds to 0 and the projection gives length 5.
            yaw = MathF.Round(yaw / right) * right;
            var projection = dx * MathF.Cos(yaw) + dz * MathF.Sin(yaw);
            var sign = projection < 0 ? -1f : 1f;
            length = Math.Clamp(MathF.Round(MathF.Abs(projection)), 1f, 48f);
            ux = MathF.Cos(yaw) * sign;
            uz = MathF.Sin(yaw) * sign;
        }
        else
        {
            // Free placement keeps the exact direction and only clamps the distance, so a 60-unit
            // drag builds a 48-unit wall.
            length = Math.Clamp(run, 1f, 48f);
        }

        // The far end lies one length along the unit direction, and the centre is the midpoint
        // between anchor and end.
        var ex = ax + ux * length;
        var ez = az + uz * length;
        cx = (ax + ex) * 0.5f;
        cz = (az + ez) * 0.5f;
    }

    /// <summary>
    /// Lays out the studio top-down with a running y (ty), so each block's height decides where the
    /// next one starts.
    /// </summary>
    private void DrawTextureStudio()
    {
        // The panel is anchored 20 px from the right edge. Its height is capped at 820 but shrinks
        // to the window height minus 60.
        var tex = new Rect(UiWidth - 430f, 48f, 410f, Math.Min(820f, UiHeight - 60f));
        _texPanel = tex;
        Panel(tex, "Textures");
        // A press inside the panel belongs to this canvas first, so clicks never reach the 3D scene behind it.
        Hot("tex-bg", tex);

        var ty = tex.Y + 40f;
        // The id embeds the same number as the focus argument, as in every Field call in this
        // file.
        Field("field:58", new Rect(tex.X + 12f, ty, 220f, 28f), _texName, 58, 1f);
        if (Button("tex-new", new Rect(tex.X + 240f, ty, 72f, 28f), "New"))
        {
            // New fills all 1024 cells with one non-zero colour, so a fresh texture has no empty
            // cells.
            _texName = "Stone";
            Array.Fill(_texPaint, 0xC4A574);
        }
        if (Button("tex-save", new Rect(tex.X + 318f, ty, 80f, 28f), "Save"))
        {
            SaveTexPrefab();
        }

        ty += 36f;
        // TexTools returns the y just below its row, 26 px further down.
        ty = TexTools(tex, ty,
            ("brush", "Brush"), ("erase", "Erase"), ("line", "Line"), ("box", "Box"), ("oval", "Oval"));
        ty = TexTools(tex, ty,
            ("dither", "Dither"), ("shade", "Shade"), ("grad", "Grad"), ("fill", "Fill"), ("pick", "Pick"));
        // Brush sizes 1, 3 and 5.
        if (Button("texsize-1", new Rect(tex.X + 12f, ty, 36f, 22f), _texSize <= 1 ? "> 1" : "1"))
        {
            _texSize = 1;
        }
        if (Button("texsize-3", new Rect(tex.X + 52f, ty, 36f, 22f), _texSize == 3 ? "> 3" : "3"))
        {
            _texSize = 3;
        }
        // The end buttons test <= 1 and >= 5, so a size outside the three choices still marks one
        // of them.
        if (Button("texsize-5", new Rect(tex.X + 92f, ty, 36f, 22f), _texSize >= 5 ? "> 5" : "5"))
        {
            _texSize = 5;
        }

        // Shift is read through Shift(). It is the fill flag for Box and Oval and the lighten flag
        // for Shade and Grad.
        _renderer.Text(tex.X + 140f, ty + 6f, "Shift fills. Shift lightens.", Dim);
        ty += 28f;
        // Swatches in rows of sixteen.
        for (var i = 0; i < PaintPalette.Length; i++)
        {
            // Swatch i sits at column i % 16 and row i / 16 on a 20 px pitch. Index 17 lands one
            // column right and one row down. The colour is inset 3 px inside its 18 px button.
            var p = new Rect(tex.X + 12f + i % 16 * 20f, ty + i / 16 * 20f, 18f, 18f);
            var color = PaintPalette[i];
            if (Button("texcolor:" + i, p, ""))
            {
                _texColor = color;
            }
            _renderer.Fill(p.X + 3f, p.Y + 3f, p.W - 6f, p.H - 6f, Rgb(color));
        }

        // The 48 px step covers two 20 px swatch rows before the grid begins.
        ty += 48f;
        // 32 columns of 8 px cells.
        const float GridCell = 8f;
        for (var i = 0; i < 1024; i++)
        {
            // Cell i maps to column i % 32 and row i / 32, so 33 is (1, 1). Each cell registers a
            // hot id carrying its buffer index.
            var p = new Rect(tex.X + 12f + i % 32 * GridCell, ty + i / 32 * GridCell, GridCell, GridCell);
            Hot("texpix:" + i, p);
            // An empty (0) cell draws as dark grey instead of black.
            _renderer.Fill(p.X, p.Y, p.W, p.H,
                _texPaint[i] == 0 ? new Vector4(0.22f, 0.22f, 0.22f, 1f) : Rgb(_texPaint[i]));
        }

        // The grid is 32 rows of 8 px, so the list starts 256 + 8 px below its top.
        ty += 32f * GridCell + 8f;
        _renderer.Text(tex.X + 12f, ty, "Drag a swatch onto one piece: a wall, a roof, a post, or a board.", Dim);
        ty += 18f;
        if (_textures.Count == 0)
        {
            _renderer.Text(tex.X + 12f, ty, "Save a texture to use it as a prefab.", Dim);
        }

        var listTop = ty;
        var bottomMargin = tex.Y + tex.H - 14f;
        // The list stays at least 32 px tall even when the panel leaves less room.
        var listH = Math.Max(32f, bottomMargin - listTop);
        _texList = new Rect(tex.X + 12f, listTop, tex.W - 24f, listH);
        // Scroll range is total row height minus the visible height. For 10 rows of 32 px in a
        // list 3 rows tall, that leaves 7 rows of travel, and never less than 0.
        _texMaxScroll = (int)Math.Max(0f, _textures.Count * 32f - listH);
        // Clamping every frame keeps the offset valid after the texture list shrinks or the panel
        // gets shorter.
        _texScroll = Math.Clamp(_texScroll, 0, _texMaxScroll);

        // Only rows that fit inside the list area are drawn.
        var ly = listTop - _texScroll;
        foreach (var texDef in _textures)
        {
            // The half-pixel slack keeps rows that sit exactly on an edge from being dropped by
            // float rounding. A row partly outside is skipped whole, but ly still advances past
            // it.
            if (ly >= listTop - 0.5f && ly + 28f <= bottomMargin + 0.5f)
            {
                var swatch = new Rect(tex.X + 12f, ly, 28f, 28f);
                // The thumbnail is the drag source, and the name button beside it opens the
                // texture for editing.
                Hot("texdrag:" + texDef.Id, swatch);
                _renderer.BlitPaint("texui:" + texDef.Id, texDef.Pixels, swatch.X, swatch.Y, 28f, 28f, 0, 0, 1, 1);
                if (Button("texedit:" + texDef.Id, new Rect(tex.X + 46f, ly, tex.W - 66f, 28f), texDef.Name))
                {
                    LoadTex(texDef);   // Loading copies a shared prefab into the paint buffer.
                }
            }

            ly += 32f;
        }

        if (_texMaxScroll > 0)
        {
            // Thumb length is proportional to the visible share of the list. A 96 px list over 10
            // rows (320 px) gives 96·96/320 = 28.8 px. It is never shorter than 18 px.
            var thumb = Math.Max(18f, listH * listH / (_textures.Count * 32f));
            // Scroll 0 puts the thumb at the top and _texMaxScroll puts it at the bottom of the
            // track.
            var thumbY = listTop + (listH - thumb) * _texScroll / _texMaxScroll;
            _renderer.Fill(_texList.X + _texList.W - 6f, listTop, 6f, listH, new Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(_texList.X + _texList.W - 6f, thumbY, 6f, thumb, Gold);
        }

        // The carried prefab renders at the cursor: the user sees what will land where they release.
        if (_texDrag.Length > 0)
        {
            // The dragged id is matched ignoring case. If no texture matches, no ghost is drawn.
            var dragged = _textures.FirstOrDefault(t => t.Id.Equals(_texDrag, StringComparison.OrdinalIgnoreCase));
            if (dragged != null)
            {
                // The 16 px offset centres the 32 px ghost on the cursor.
                var ghost = new Vector2(UiMouse.X - 16f, UiMouse.Y - 16f);
                _renderer.BlitPaint("texdrag", dragged.Pixels, ghost.X, ghost.Y, 32f, 32f, 0, 0, 1, 1);
                // The caption is shown only when PieceCaption returns non-empty text.
                var caption = PieceCaption(_skinPiece);
                if (caption.Length > 0)
                {
                    _renderer.Text(ghost.X + 34f, ghost.Y + 10f, caption, Vector4.One);
                }
            }
        }
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into 0–1 channels with alpha fixed at 1. For example, 0x336699 becomes
    /// (0.2, 0.4, 0.6, 1). Bits above the low 24 are ignored.
    /// </summary>
    private static Vector4 Rgb(int rgb) => new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);

    private void SaveTexPrefab()
    {
        // A name with fewer than two non-space characters sends nothing.
        if (_texName.Trim().Length < 2)
        {
            return;
        }
        // Each cell becomes exactly six hex digits, because the colour is masked to 24 bits first.
        // The capacity is 1024 × 6 = 6144 chars. 0x336699 appends "336699", and an empty cell
        // appends "000000".
        var data = new System.Text.StringBuilder(32 * 32 * 6);
        foreach (var color in _texPaint)
        {
            data.Append((color & 0xFFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture));
        }
        // The request carries the trimmed name in A and the full pixel string in D.
        Send(PacketType.GmRequest, new GmRequest { Op = "mktex", A = _texName.Trim(), D = data.ToString() });
    }

    private void LoadTex(TextureDef texture)
    {
        _texName = texture.Name;
        // The buffer is cleared first, so a shorter pixel array leaves the remaining cells empty.
        // A longer one is cut at the buffer's length.
        Array.Clear(_texPaint);
        Array.Copy(texture.Pixels, _texPaint, Math.Min(texture.Pixels.Length, _texPaint.Length));
    }

    private float TexTools(Rect panel, float y, params (string id, string label)[] tools)
    {
        const float gap = 4f;
        // The row shares the panel's inner width equally, with 12 px of padding on each end.
        var btnW = (panel.W - 24f - gap * (tools.Length - 1)) / tools.Length;
        for (var i = 0; i < tools.Length; i++)
        {
            var (id, label) = tools[i];
            // The active tool's label gets a "> " prefix.
            if (Button("textool:" + id, new Rect(panel.X + 12f + i * (btnW + gap), y, btnW, 22f), _texTool == id ? "> " + label : label))
            {
                _texTool = id;
            }
        }

        return y + 26f;
    }

    private void StampTex(int cell)
    {
        // Indices outside the 1024-cell buffer are ignored.
        if (cell < 0 || cell >= _texPaint.Length)
        {
            return;
        }
        if (_texTool == "pick")
        {
            if (_texPaint[cell] != 0)
            {
                _texColor = _texPaint[cell];   // An empty cell has no colour to pick.
            }
            return;
        }
        // Erase writes 0, the empty value, through the same paths as Brush.
        var color = _texTool == "erase" ? 0 : _texColor;
        if (_texTool == "fill")
        {
            // Fill replaces the connected region that shares the clicked cell's colour.
            FloodTex(cell, _texPaint[cell], color);
            return;
        }
        // Sizes 1, 3 and 5 are radii 0, 1 and 2 in grid cells.
        var radius = _texSize >= 5 ? 2 : _texSize >= 3 ? 1 : 0;
        // Cell 70 maps to column 6, row 2.
        var cx = cell % 32;
        var cy = cell / 32;
        if (IsStroke(_texTool))
        {
            // The first sample of a stroke stores the pre-drag buffer and the anchor cell. Later
            // samples reuse both until _texAnchor is set negative again.
            if (_texAnchor < 0 || _texSnap == null)
            {
                // One drag is one mark: restore the state it began from each sample, so a stroke never drags a
                // trail of its own interpolation behind the cursor.
                _texSnap = _texPaint.ToArray();
                _texAnchor = cell;
            }
            // Restoring the snapshot before drawing means only the latest anchor-to-cursor shape
            // survives.
            Array.Copy(_texSnap, _texPaint, _texPaint.Length);
            // Strokes pass no filter, so the whole 32×32 grid may be painted.
            DrawStroke(_texPaint, 32, 32, _texAnchor % 32, _texAnchor / 32, cx, cy, _texTool, _texTool == "grad" ? _texColor : color, radius, Shift(), null);
            return;
        }
        if (_texTool is "dither" or "shade")
        {
            // Dither and Shade work on a square of the brush radius around the cursor, using the
            // chosen colour and Shift.
            PaintSpecial(_texPaint, 32, 32, cx, cy, radius, _texTool, _texColor, Shift());
            return;
        }
        // Brush and Erase cover a (2r + 1)² square, which is 25 cells at size 5. Blot drops any
        // part that falls off the grid.
        for (var y = cy - radius; y <= cy + radius; y++)
        {
            for (var x = cx - radius; x <= cx + radius; x++)
            {
                Blot(_texPaint, 32, 32, x, y, color);
            }
        }
    }

    // Tools that sweep from the drag's first cell to its last rather than stamping under the cursor.
    private static bool IsStroke(string tool) => tool is "line" or "box" or "oval" or "grad";

    // One mark from a -> b for whichever tool is active. The optional filter limits which pixels may be painted.
    private void DrawStroke(int[] pixels, int width, int height, int x0, int y0, int x1, int y1, string tool, int color, int rad, bool shift, Func<int, int, bool> allow)
    {
        // Box is the fallback for any tool other than line, oval or grad. The shift flag means
        // fill for box and oval and lighten for grad, and the line tool ignores it.
        if (tool == "line")
        {
            PaintLine(pixels, width, height, x0, y0, x1, y1, color, rad, allow);
        }
        else if (tool == "oval")
        {
            PaintOval(pixels, width, height, x0, y0, x1, y1, color, rad, shift, allow);
        }
        else if (tool == "grad")
        {
            PaintGradient(pixels, width, height, x0, y0, x1, y1, color, shift, allow);
        }
        else
        {
            PaintBox(pixels, width, height, x0, y0, x1, y1, color, rad, shift, allow);
        }
    }

    // Dither alternates the colour with a darker tone in a checker pattern. Shade tints an empty pixel and
    // lightens or darkens a painted one.
    private void PaintSpecial(int[] pixels, int width, int height, int cx, int cy, int rad, string tool, int color, bool lighten, Func<int, int, bool> allow = null)
    {
        for (var y = cy - rad; y <= cy + rad; y++)
        {
            for (var x = cx - rad; x <= cx + rad; x++)
            {
                // The uint cast rejects negative and too-large coordinates in one compare, because
                // −1 becomes a huge unsigned value.
                if ((uint)x >= (uint)width || (uint)y >= (uint)height || allow != null && !allow(x, y))
                {
                    continue;
                }
                var index = y * width + x;
                if (tool == "dither")
                {
                    // `x + y & 1` is evaluated as `(x + y) & 1`, since + binds tighter than &.
                    // Even-parity cells get the colour and odd ones a 42% tone.
                    pixels[index] = (x + y & 1) == 0 ? color : Tone(color, 0.42f);
                    continue;
                }
                var current = pixels[index];
                // An empty cell takes a 90% (Shift) or 55% tone of the chosen colour. A painted
                // cell blends 22% toward white or drops to 78%, so 0x808080 darkens to 0x646464.
                pixels[index] = current == 0
                    ? Tone(color, lighten ? 0.90f : 0.55f)
                    : lighten ? LerpColor(current, 0xFFFFFF, 0.22f) : Tone(current, 0.78f);
            }
        }
    }

    private static void PaintLine(int[] pixels, int width, int height, int x0, int y0, int x1, int y1, int color, int rad, Func<int, int, bool> allow)
    {
        // This is Bresenham's integer stepping. dy is kept negative so a single error term tracks
        // both axes. From (0,0) to (3,1) it visits (0,0), (1,0), (2,1) and (3,1).
        var dx = Math.Abs(x1 - x0);
        var dy = -Math.Abs(y1 - y0);
        var sx = x0 < x1 ? 1 : -1;
        var sy = y0 < y1 ? 1 : -1;
        var err = dx + dy;
        while (true)
        {
            StampSquare(pixels, width, height, x0, y0, rad, color, allow);   // One mark per step, not one per pixel of thickness.
            // The endpoint is stamped before the loop exits, so both ends are included and a
            // zero-length drag stamps once.
            if (x0 == x1 && y0 == y1)
            {
                break;
            }
            var doubled = err * 2;
            if (doubled >= dy)
            {
                err += dy;
                x0 += sx;
            }
            if (doubled <= dx)
            {
                err += dx;
                y0 += sy;
            }
        }
    }

    private static void PaintBox(int[] pixels, int width, int height, int x0, int y0, int x1, int y1, int color, int rad, bool fill, Func<int, int, bool> allow)
    {
        var minX = Math.Min(x0, x1);
        var maxX = Math.Max(x0, x1);
        var minY = Math.Min(y0, y1);
        var maxY = Math.Max(y0, y1);
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var onFrame = x <= minX + rad || x >= maxX - rad || y <= minY + rad || y >= maxY - rad;   // Thickness is rings in from each edge.
                // For box (0,0)–(3,2) with radius 0, only (1,1) and (2,1) fail the frame test and
                // stay unpainted.
                if (fill || onFrame)
                {
                    Blot(pixels, width, height, x, y, color, allow);
                }
            }
        }
    }

    private static void PaintOval(int[] pixels, int width, int height, int x0, int y0, int x1, int y1, int color, int rad, bool fill, Func<int, int, bool> allow)
    {
        var minX = Math.Min(x0, x1);
        var maxX = Math.Max(x0, x1);
        var minY = Math.Min(y0, y1);
        var maxY = Math.Max(y0, y1);
        // The centre and radii come from the drag's bounding box, so either corner can be the
        // start.
        var cx = (minX + maxX) * 0.5f;
        var cy = (minY + maxY) * 0.5f;
        // The 0.5 floor avoids dividing by zero when the drag spans a single row or column.
        var rx = Math.Max(0.5f, (maxX - minX) * 0.5f);
        var ry = Math.Max(0.5f, (maxY - minY) * 0.5f);
        // The ring's inner edge is set by the brush thickness relative to the larger radius. For
        // rx = ry = 10 at radius 0, innerK = 1 − 1.15/10 = 0.885, so only normalised distances
        // 0.885–1 are painted. Small ovals floor this at 0 and come out solid.
        var innerK = fill ? 0f : Math.Max(0f, 1f - (rad + 1.15f) / Math.Max(rx, ry));
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var nx = (x - cx) / rx;
                var ny = (y - cy) / ry;
                var lenSq = nx * nx + ny * ny;
                if (lenSq > 1f || lenSq < innerK * innerK)
                {
                    continue;   // Outside the ellipse, or inside its hollow, depending on Fill.
                }
                Blot(pixels, width, height, x, y, color, allow);
            }
        }
    }

    private static void PaintGradient(int[] pixels, int width, int height, int x0, int y0, int x1, int y1, int color, bool lighten, Func<int, int, bool> allow)
    {
        // Ramps from the colour at the drag's start to a lighter or darker tone at its end.
        var end = lighten ? LerpColor(color, 0xFFFFFF, 0.75f) : Tone(color, 0.32f);
        var minX = Math.Min(x0, x1);
        var maxX = Math.Max(x0, x1);
        var minY = Math.Min(y0, y1);
        var maxY = Math.Max(y0, y1);
        // Ties count as horizontal, so a perfect diagonal ramps left to right.
        var horizontal = Math.Abs(x1 - x0) >= Math.Abs(y1 - y0);   // Ramp across the drag's dominant axis only.
        // A span of at least 1 avoids dividing by zero on a one-cell drag.
        var span = Math.Max(1, horizontal ? maxX - minX : maxY - minY);
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var t = (float)(horizontal ? x - minX : y - minY) / span;
                // The ramp is flipped so t is 0 at the drag's start. Dragging from x 10 to x 0
                // gives column 10 t = 0, the start colour.
                if (horizontal && x0 > x1)
                {
                    t = 1f - t;
                }
                if (!horizontal && y0 > y1)
                {
                    t = 1f - t;
                }
                Blot(pixels, width, height, x, y, LerpColor(color, end, t), allow);
            }
        }
    }

    // A brush-size square of one mark, routed through Blot so a guard clips it like any other brush touch.
    private static void StampSquare(int[] pixels, int width, int height, int cx, int cy, int rad, int color, Func<int, int, bool> allow)
    {
        for (var y = cy - rad; y <= cy + rad; y++)
        {
            for (var x = cx - rad; x <= cx + rad; x++)
            {
                Blot(pixels, width, height, x, y, color, allow);
            }
        }
    }

    private static void Blot(int[] pixels, int width, int height, int x, int y, int color, Func<int, int, bool> allow = null)
    {
        // The filter is checked only for in-grid cells, and a rejected cell keeps its value.
        if ((uint)x >= (uint)width || (uint)y >= (uint)height || allow != null && !allow(x, y))
        {
            return;
        }
        pixels[y * width + x] = color;
    }

    // Black is the transparency hole, so a shade that rounded to it would quietly punch a hole in the model.
    private static int Tone(int rgb, float scale)
    {
        // Empty stays empty, so toning never turns a hole into a colour.
        if (rgb == 0)
        {
            return 0;
        }
        // Each channel is scaled and rounded separately, and clamped so a scale above 1 caps at
        // 255.
        var toned = Math.Clamp((int)MathF.Round(((rgb >> 16) & 255) * scale), 0, 255) << 16
            | Math.Clamp((int)MathF.Round(((rgb >> 8) & 255) * scale), 0, 255) << 8
            | Math.Clamp((int)MathF.Round((rgb & 255) * scale), 0, 255);
        // For example, 0x010101 at 0.42 rounds every channel to 0, so the result is bumped back to
        // 0x010101.
        return toned != 0 ? toned : 0x010101;
    }

    private static int LerpColor(int a, int b, float t)
    {
        // Each channel is truncated toward zero. 0x808080 blended 0.22 toward white gives 128 +
        // 127 × 0.22 = 155.94, so 155 (0x9B).
        t = Math.Clamp(t, 0f, 1f);
        var r = (int)(((a >> 16) & 255) + (((b >> 16) & 255) - ((a >> 16) & 255)) * t);
        var g = (int)(((a >> 8) & 255) + (((b >> 8) & 255) - ((a >> 8) & 255)) * t);
        var bl = (int)((a & 255) + ((b & 255) - (a & 255)) * t);
        return (r << 16) | (g << 8) | bl;
    }

    private void FloodTex(int start, int from, int to)
    {
        // Filling with the colour already there would change nothing, so it returns at once.
        if (from == to || start < 0 || start >= _texPaint.Length)
        {
            return;
        }
        var stack = new Stack<int>();
        // Cells are marked when painted, so each is recoloured at most once.
        var seen = new bool[_texPaint.Length];
        stack.Push(start);
        while (stack.Count > 0)
        {
            var cell = stack.Pop();
            // Bounds and colour are checked when a cell is popped, so the vertical pushes need no
            // range test of their own.
            if (cell < 0 || cell >= _texPaint.Length || seen[cell] || _texPaint[cell] != from)
            {
                continue;
            }
            seen[cell] = true;
            _texPaint[cell] = to;
            var x = cell % 32;
            // Left and right are guarded by column, so a fill never wraps from column 31 to column
            // 0 of the next row. Spreading is 4-connected, with no diagonals.
            if (x > 0) stack.Push(cell - 1);
            if (x < 31) stack.Push(cell + 1);
            stack.Push(cell - 32);
            stack.Push(cell + 32);
        }
    }

    private void DrawInterface()
    {
        // Exactly one main screen draws each frame. Characters shows the create form while
        // _creating is set, and any screen not listed falls through to the HUD.
        switch (_screen)
        {
            case Screen.Login:
                DrawLogin();
                break;
            case Screen.Realms:
                DrawRealms();
                break;
            case Screen.Characters when _creating:
                DrawCreate();
                break;
            case Screen.Characters:
                DrawCharacters();
                break;
            default:
                DrawHud();
                break;
        }

        // The overlays draw after the main screen, so they sit above it, with the sign editor
        // topmost.
        if (_settingsOpen)
        {
            DrawSettings();
        }
        if (_signEditorOpen)
        {
            DrawSignEditor();
        }
    }

    private void DrawSignEditor()
    {
        var sign = SelectedProp();
        // If the selection is missing or not a sign kind, the editor closes itself and drops text
        // focus (-1).
        if (sign is null || sign.Kind is not "sign" and not "sign_post_2" and not "sign_post_3")
        {
            _signEditorOpen = false;
            _focus = -1;
            return;
        }
        var panel = new Rect(UiWidth * 0.5f - 220f, UiHeight * 0.5f - 190f, 440f, 380f);
        Panel(panel, sign.Kind == "sign" ? "Sign description" : sign.Kind == "sign_post_2" ? "Sign post 2 descriptions" : "Sign post 3 descriptions");
        var y = panel.Y + 46f;
        // A plain sign has one field, a two-way post three, and a three-way post four. Each uses
        // its own focus id from 92 to 95.
        if (sign.Kind == "sign")
        {
            SignField("Front", _signFront, 94, ref y);
        }
        else
        {
            SignField("Left", _signLeft, 92, ref y);
            SignField("Right", _signRight, 93, ref y);
            SignField("Front", _signFront, 94, ref y);
            if (sign.Kind == "sign_post_3")
            {
                SignField("Back", _signBack, 95, ref y);
            }
        }
        if (Button("sign-save", new Rect(panel.X + 32f, panel.Y + panel.H - 48f, 176f, 30f), "Save descriptions"))
        {
            SaveSignDescriptions();
        }
        if (Button("sign-cancel", new Rect(panel.X + panel.W - 208f, panel.Y + panel.H - 48f, 176f, 30f), "Cancel"))
        {
            _signEditorOpen = false;
            _focus = -1;
        }
    }

    private void SignField(string label, string value, int focus, ref float y)
    {
        const float LabelGap = 12f;
        _renderer.Text(UiWidth * 0.5f - 198f, y, label, Dim);
        // The value passes through TicketTail with a 372 px width before display. Each
        // label-and-field pair takes 70 px, so four fit above the buttons in the 380 px panel.
        Field("field:" + focus, new Rect(UiWidth * 0.5f - 198f, y + LabelGap, 396f, 30f), TicketTail(value, 372f), focus, 1f);
        y += 70f;
    }

    private void DrawLogin()
    {
        _renderer.DrawBackdrop();
        const float loginFormW = 392f;
        // The card height follows the active form: 420 for Register, 468 for Forgot and 344 for
        // sign-in.
        var cardH = _loginForm == LoginForm.Register ? 420f : _loginForm == LoginForm.Forgot ? 468f : 344f;
        var panel = new Rect(UiWidth * 0.5f - 232f, UiHeight * 0.5f - cardH * 0.5f, 464f, cardH);
        // The "bag" frame art is used when the renderer has it, and a plain titled panel
        // otherwise.
        if (_renderer.HasFrame("bag"))
        {
            _renderer.BlitFrame("bag", panel.X, panel.Y, panel.W, panel.H, 36f, Vector4.One);
        }
        else
        {
            Panel(panel, "Quaririx");
        }

        var x = panel.X + 36f;
        var y = panel.Y + PanelHeaderH;                  // The title row starts just below the header band.
        const string title = "Quaririx";
        // The title is centred by its measured width at scale 3.
        _renderer.Text(panel.X + panel.W * 0.5f - _renderer.TextWidth(title, 3f) * 0.5f, y, title, Gold, 3f);
        y += 48f;                                        // Title band height: form fields start below the centered title.
        if (_loginForm == LoginForm.Register)
        {
            y = DrawRegister(x, y, loginFormW);
        }
        else if (_loginForm == LoginForm.Forgot)
        {
            y = DrawForgot(x, y, loginFormW);
        }
        else
        {
            y = DrawSignIn(x, y, loginFormW);
        }

        DrawStatus(x, panel.Y + panel.H + 12f, loginFormW);
        const float bottomMargin = 52f;                  // Window-bottom clearance for the bottom button rows.
        // The button row sits 52 px above the window bottom, unless the form ends lower, in which
        // case it goes 28 px below the form. At a height of 720 it lands at 668.
        var buttonY = Math.Max(y + 28f, UiHeight - bottomMargin);
        const float buttonRowGap = 264f;                 // Two-button row width, with an 8 px gap between the Exit and gear buttons.
        const float buttonW = 220f;                      // Exit button width.
        const float buttonH = 36f;                       // Standard login button row height.
        // The 264 px row is the 220 px Exit button, an 8 px gap and the 36 px gear, centred on the
        // window.
        var row = UiWidth * 0.5f - buttonRowGap * 0.5f;
        if (Button("login-exit", new Rect(row, buttonY, buttonW, buttonH), "Exit"))
        {
            _window.Close();
        }
        const float actionButtonS = 36f;                 // Square settings button size.
        var settings = new Rect(row + buttonW + 8f, buttonY, actionButtonS, actionButtonS);
        if (Button("login-settings", settings, ""))
        {
            _settingsOpen = true;
        }
        DrawCog(settings);
    }

    private float DrawSignIn(float x, float y, float formW)
    {
        const float LabelGap = 12f;
        const float FieldGap = 44f;
        const float FieldStepY = 68f;
        const float ActionButtonH = 36f;
        _renderer.Text(x, y, "Account", ParchmentDim, 2f);
        Field("field:2", new Rect(x, y + LabelGap + 12f, formW, 32f), _user, 2, 2f);
        y += FieldStepY;
        _renderer.Text(x, y, "Password", ParchmentDim, 2f);
        // The password shows one asterisk per character.
        Field("field:3", new Rect(x, y + LabelGap + 12f, formW, 32f), new string('*', _pass.Length), 3, 2f);
        y += FieldStepY;
        if (Button("login", new Rect(x, y, formW, ActionButtonH), "Login"))
        {
            // Each auth button records its action in _pending before calling Connect().
            _pending = PendingAuth.Login;
            Connect();
        }
        y += FieldGap;
        if (Button("open-register", new Rect(x, y, 186f, ActionButtonH), "Register"))
        {
            _loginForm = LoginForm.Register;
            // Switching forms moves focus to that form's first field: account (2) for Register and
            // email (90) for Forgot.
            _focus = 2;
        }
        if (Button("open-forgot", new Rect(x + 206f, y, 186f, ActionButtonH), "Forgot password"))
        {
            _loginForm = LoginForm.Forgot;
            _focus = 90;
        }
        return y + ActionButtonH;
    }

    private float DrawRegister(float x, float y, float formW)
    {
        const float LabelGap = 12f;
        const float TitleGap = 28f;
        const float FieldStepY = 68f;
        const float ActionButtonH = 36f;
        const float SecondColumnX = 206f;           // Back button x, the form's second column.
        _renderer.Text(x, y, "New account", ParchmentDim, 2f);
        y += TitleGap;
        _renderer.Text(x, y, "Account", ParchmentDim, 2f);
        Field("field:2", new Rect(x, y + LabelGap + 12f, formW, 32f), _user, 2, 2f);
        y += FieldStepY;
        _renderer.Text(x, y, "Password", ParchmentDim, 2f);
        Field("field:3", new Rect(x, y + LabelGap + 12f, formW, 32f), new string('*', _pass.Length), 3, 2f);
        y += FieldStepY;
        _renderer.Text(x, y, "Email", ParchmentDim, 2f);
        // Email uses focus 90 here and in the Forgot form, so the typed address carries across
        // both forms.
        Field("field:90", new Rect(x, y + LabelGap + 12f, formW, 32f), _email, 90, 2f);
        y += FieldStepY;
        if (Button("register", new Rect(x, y, 186f, ActionButtonH), "Create account"))
        {
            _pending = PendingAuth.Register;
            Connect();
        }
        if (Button("login-back", new Rect(x + SecondColumnX, y, 186f, ActionButtonH), "Back"))
        {
            _loginForm = LoginForm.Main;
            _focus = 2;
        }
        return y + ActionButtonH;
    }

    private float DrawForgot(float x, float y, float formW)
    {
        const float LabelGap = 12f;
        const float TitleGap = 28f;
        const float FieldStepY = 68f;
        const float ActionButtonH = 36f;
        _renderer.Text(x, y, "Reset password", ParchmentDim, 2f);
        y += TitleGap;
        _renderer.Text(x, y, "Email", ParchmentDim, 2f);
        Field("field:90", new Rect(x, y + LabelGap + 12f, formW, 32f), _email, 90, 2f);
        y += FieldStepY;
        _renderer.Text(x, y, "Reset code", ParchmentDim, 2f);
        Field("field:91", new Rect(x, y + LabelGap + 12f, formW, 32f), _resetCode, 91, 2f);
        y += FieldStepY;
        _renderer.Text(x, y, "New password", ParchmentDim, 2f);
        // The new password reuses _pass and focus 3, the same field as sign-in.
        Field("field:3", new Rect(x, y + LabelGap + 12f, formW, 32f), new string('*', _pass.Length), 3, 2f);
        y += FieldStepY;
        // Send code and Set password share one row, and Back goes on the next row 8 px lower.
        if (Button("forgot-send", new Rect(x, y, 186f, ActionButtonH), "Send code"))
        {
            _pending = PendingAuth.Recover;
            Connect();
        }
        if (Button("forgot-set", new Rect(x + 206f, y, 186f, ActionButtonH), "Set password"))
        {
            _pending = PendingAuth.ResetPassword;
            Connect();
        }
        y += ActionButtonH + 8f;
        if (Button("login-back", new Rect(x, y, 186f, ActionButtonH), "Back"))
        {
            _loginForm = LoginForm.Main;
            _focus = 2;
        }
        return y + ActionButtonH;
    }

    // Pick which world to enter. Shown after login, before the character list.
    private void DrawRealms()
    {
        _renderer.DrawBackdrop();
        var panel = new Rect(UiWidth * 0.5f - 320f, UiHeight * 0.5f - 210f, 640f, 420f);
        if (_renderer.HasFrame("bag"))
        {
            _renderer.BlitFrame("bag", panel.X, panel.Y, panel.W, panel.H, 36f, Vector4.One);
        }
        else
        {
            Panel(panel, "Quaririx");
        }

        const string title = "Choose a realm";
        _renderer.Text(panel.X + panel.W * 0.5f - _renderer.TextWidth(title, 3f) * 0.5f, panel.Y + 26f, title, Gold, 3f);
        _renderer.Text(panel.X + 36f, panel.Y + 74f, "Your rank grants access to the builder test realm.", ParchmentDim, 2f);

        // Rows start below the intro text so the blurb never collides with the row title.
        RealmRow(0, "Quaririx", "The official world. Live content, towns, and players.", panel, 108f);
        // The rows are 80 px tall with 12 px between them.
        RealmRow(1, "Test Realm", "A flat, blank canvas for testing. No towns, NPCs, or terrain.", panel, 200f);

        if (Button("realm-enter", new Rect(panel.X + 36f, panel.Y + panel.H - 60f, 260f, 40f), "Enter"))
        {
            ChooseRealm();
        }
        if (Button("realm-back", new Rect(panel.X + panel.W - 296f, panel.Y + panel.H - 60f, 260f, 40f), "Back to login"))
        {
            // Going back clears any status text and refocuses the account field.
            _screen = Screen.Login;
            _focus = 2;
            _status = "";
        }
        // Status sits just below the card.
        DrawStatus(panel.X + 40f, panel.Y + panel.H + 10f, 560f);
    }

    private void RealmRow(int index, string name, string blurb, Rect panel, float y)
    {
        var row = new Rect(panel.X + 36f, panel.Y + y, panel.W - 72f, 80f);
        Hot("realm:" + index, row);
        var chosen = index == _realmIndex;
        _renderer.Fill(row.X, row.Y, row.W, row.H, chosen ? new Vector4(0.55f, 0.38f, 0.16f, 0.4f) : new Vector4(0.12f, 0.1f, 0.07f, 0.35f));
        Frame(row, chosen ? Gold : new Vector4(0.45f, 0.28f, 0.12f, 0.65f), chosen ? 2 : 1);
        _renderer.Text(row.X + 16f, row.Y + 14f, name, chosen ? Gold : ParchmentInk, 3f);
        _renderer.Text(row.X + 16f, row.Y + 50f, Fit(blurb, row.W - 32f, 2f), ParchmentDim, 2f);
        // The highlight above was decided before this check, so a new choice shows highlighted
        // from the next frame.
        if (_clicked == "realm:" + index)
        {
            _realmIndex = index;
        }
    }

    private void DrawCharacters()
    {
        var panel = new Rect(UiWidth * 0.5f - 300f, UiHeight * 0.5f - 260f, 600f, 520f);
        ParchmentPanel(panel, "Characters");
        var y = panel.Y + 68f;   // Character-list rows start below the title band.
        if (_characters.Count == 0)
        {
            _renderer.Text(panel.X + 40f, y, "No characters yet.", ParchmentDim, 2f);
        }

        // At most eight characters are listed, taking 8 × 42 = 336 px.
        for (var i = 0; i < _characters.Count && i < 8; i++)
        {
            var row = new Rect(panel.X + 36f, y, 320f, 36f);
            Hot("char:" + i, row);
            var chosen = i == _charIndex;
            if (chosen)
            {
                _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.55f, 0.38f, 0.16f, 0.35f));
            }

            Frame(row, chosen ? Gold : new Vector4(0.45f, 0.28f, 0.12f, 0.65f), 1f);
            var className = ClassName(_characters[i].ClassId);
            _renderer.Text(row.X + 8f, row.Y + 10f, Fit($"{_characters[i].Name}  {className}  {_characters[i].Level}", row.W - 16f, 2f), ParchmentInk, 2f);
            if (_clicked == "char:" + i)
            {
                _charIndex = i;
            }

            y += 42f;
        }

        if (Button("enter", new Rect(panel.X + 380f, panel.Y + 68f, 180f, 36f), "Enter world"))
        {
            EnterSelected();
        }
        // Delete takes two presses: the first arms it, and the second sends the request for the
        // selected character and disarms. With no valid selection it stays armed.
        if (Button("delete", new Rect(panel.X + 380f, panel.Y + 116f, 180f, 36f), _confirmDelete ? "Confirm delete" : "Delete"))
        {
            if (!_confirmDelete)
            {
                _confirmDelete = true;
            }
            else if (_charIndex >= 0 && _charIndex < _characters.Count)
            {
                Send(PacketType.DeleteCharacter, new IdRequest { Id = _characters[_charIndex].Id });
                _confirmDelete = false;
            }
        }
        if (Button("create-open", new Rect(panel.X + 380f, panel.Y + 164f, 180f, 36f), "Create"))
        {
            OpenCreate();
        }

        DrawStatus(panel.X + 40f, panel.Y + panel.H + 8f, 520f);
    }
}
