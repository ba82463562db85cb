/*
 * Draws props made from scaled primitive meshes: a tinted flame orb for props with a light entry,
 * multi-part kits of boxes and cones placed under a world matrix, and a sign-shaped box preview.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Maths;
using SLH = Quaririx.Shared.Heightfield;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
	private void DrawFlame(PropDef prop, Matrix4x4 world)
	{
		if (!Lights.TryGet(prop.Kind, out var lk)) return;
		var bright = prop.Bright > 0.01f ? prop.Bright : lk.Bright;
		// The factor swings between 0.5 and 1.0, and adding prop.X offsets the phase so flames at
		// different X positions don't flicker in step.
		var flick = lk.Flicker ? 0.75f + 0.25f * MathF.Sin(Time * 9f + prop.X) : 1f;
		var size = (0.16f + 0.1f * bright) * flick;
		var col = new Vector3(lk.R, lk.G, lk.B);
		// The strength grows with brightness but stays within 0.18 to 0.85; for example, bright 3
		// gives 1.26, which is clamped to 0.85.
		Glow(() =>
		{
			Draw(_orb, Matrix4x4.CreateScale(size) * Matrix4x4.CreateTranslation(lk.X, lk.Y, lk.Z) * world, col);
		}, Math.Clamp(0.42f * bright, 0.18f, 0.85f), true);
	}

	private void DrawKit(Matrix4x4 world, KitDef kit)
	{
		for (int pi = 0; pi < kit.Parts.Length; pi++)
		{
			var pt = kit.Parts[pi];
			if (pt.Shape == 0) Force("p" + pi);
			// With System.Numerics row vectors, this applies scale first, then rotations about X,
			// Z and Y, then the part offset, then the world transform.
			var model = Matrix4x4.CreateScale(pt.Sx, pt.Sy, pt.Sz)
				* Matrix4x4.CreateRotationX(pt.Rx) * Matrix4x4.CreateRotationZ(pt.Rz) * Matrix4x4.CreateRotationY(pt.Ry)
				* Matrix4x4.CreateTranslation(pt.X, pt.Y, pt.Z) * world;
			// Shape 1 draws a cone; every other shape value draws a box.
			Draw(pt.Shape == 1 ? _cone : _box, model, new Vector3(pt.R, pt.G, pt.B));
		}
	}

	public void DrawSignGhost(float x, float y, float z, float yaw, Vector3 color)
	{
		var model = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(x, y, z);
		// Scaling comes before yaw, so the thin slab turns about its own centre.
		Draw(_box, Matrix4x4.CreateScale(1.5f, 0.78f, 0.08f) * model, color);
	}
}
