using System.Numerics;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable {
    /// <summary>Loot corpse: a soft column of rising gold motes over the spot.</summary>
    public void DrawLootCorpse(Vector3 pos, float time) {
        float ground = WorldGen.Height(pos.X, pos.Z);
        Vector3 gold = new Vector3(1f, 0.84f, 0.35f);
        for (int i = 0; i < 7; i++) {
            // Each mote cycles on its own phase, offset by 0.137 per index, so the seven never
            // rise in step. For example, at time 0 mote 3 starts at t = 0.411, partway up its 1.7
            // rise.
            float t = (time * 0.35f + i * 0.137f) % 1f;             // 0 rise .. 1 fade out
            float y = ground + 0.35f + t * 1.7f;
            // A 2.399 radian step (about 137.5 degrees) between motes spreads them evenly around
            // the column without lining up on a few spokes. The same step is used by the other
            // scattered effects below.
            float ang = i * 2.399f + time * 0.6f;
            float rad = 0.32f * (1f - t * 0.4f);
            // sin(t*pi) is 0 at both ends of the cycle and 1 at t = 0.5, so a mote appears and
            // vanishes at zero size and brightness instead of popping.
            float fade = MathF.Sin(t * MathF.PI);                    // bright mid-rise
            Vector3 p = new Vector3(pos.X + MathF.Cos(ang) * rad, y, pos.Z + MathF.Sin(ang) * rad);
            Glow(() => {
                Draw(_orb, Matrix4x4.CreateScale(0.05f + 0.05f * fade)
                    * Matrix4x4.CreateTranslation(p), gold * (0.7f + 0.5f * fade));
            }, Math.Clamp(0.6f * fade, 0f, 0.7f), true);
        }
    }

    /// <summary>Mana shield absorbed a hit: an expanding blue ring around the body.</summary>
    private void DrawManaShieldBurst(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 1.0f;
        // Every burst here assumes age runs from 0 to 1. fade then runs 1 to 0, and an age above 1
        // would give negative scales, which the alpha clamps alone do not hide.
        float fade = 1f - age;
        float radius = 0.4f + age * 1.4f;
        Glow(() => {
            Draw(_disc, Matrix4x4.CreateScale(radius * 2f, 1f, radius * 2f)
                * Matrix4x4.CreateRotationX(MathF.PI / 2f)
                * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z),
                new Vector3(0.45f, 0.6f, 1f));               // bluish shield ring
            for (int i = 0; i < 6; i++) {
                float ang = i / 6f * MathF.Tau + age * 3f;
                Draw(_orb, Matrix4x4.CreateScale(0.16f * fade)
                    * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * radius,
                                                  ground + MathF.Sin(ang) * radius, pos.Z),
                    new Vector3(0.6f, 0.75f, 1f));           // little sparks riding the ring
            }
        }, Math.Clamp(0.6f * fade, 0.1f, 0.8f), true);
    }

    /// <summary>Polymorph landed: an arcane sparkle burst and rising motes.</summary>
    private void DrawPolymorphBurst(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 1.0f;
        float fade = 1f - age;
        Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.6f * fade) * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z),
            new Vector3(0.80f, 0.70f, 1f)), Math.Clamp(0.6f * fade, 0.1f, 0.8f), true);
        for (int i = 0; i < 12; i++) {
            float ang = i * 2.399f + age * 2f;
            float rad = 0.4f + age * 1.0f;
            Draw(_orb, Matrix4x4.CreateScale(0.10f * fade)
                * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * rad,
                                              ground + MathF.Sin(ang * 1.3f) * 0.9f, pos.Z + MathF.Sin(ang) * rad),
                new Vector3(0.9f, 0.85f, 1f));
        }
    }

    /// <summary>Poison cast: a green cloud puff with motes spreading out and sinking.</summary>
    private void DrawPoisonBurst(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 1.0f;
        float fade = 1f - age;
        Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.5f * fade) * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z),
            new Vector3(0.45f, 0.80f, 0.25f)), Math.Clamp(0.6f * fade, 0.1f, 0.7f), true);
        for (int i = 0; i < 7; i++) {
            float ang = i / 7f * MathF.Tau;
            float rad = 0.3f + age * 0.9f;
            Draw(_orb, Matrix4x4.CreateScale(0.09f * fade)
                * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * rad, ground - age * 0.5f, pos.Z + MathF.Sin(ang) * rad),
                new Vector3(0.35f, 0.70f, 0.20f));
        }
    }

    /// <summary>Mana Feed / Devour landed: warm motes rise off the caster — a satisfying recovery read.</summary>
    private void DrawPetFeedHeal(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z);
        Vector3 warm = new Vector3(0.42f, 0.95f, 0.50f);
        for (int i = 0; i < 8; i++) {
            // Motes start staggered by 0.09 each, and age is sped up by 1.15. For example, mote 7
            // starts at t = 0.63 and finishes when age reaches about 0.32, while mote 0 lasts
            // until age is about 0.87.
            float t = MathF.Min(1f, age * 1.15f + i * 0.09f);
            // Once a mote reaches the end it is skipped rather than wrapped, so the heal plays
            // once instead of looping like the loot column.
            if (t >= 1f) continue;
            float y = ground + 0.35f + t * 1.5f;
            float ang = i * 2.399f + age * 1.6f;
            float rad = 0.28f * (1f - t * 0.5f);
            float fade = MathF.Sin(t * MathF.PI);
            Vector3 p = new Vector3(pos.X + MathF.Cos(ang) * rad, y, pos.Z + MathF.Sin(ang) * rad);
            Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.07f + 0.05f * fade) * Matrix4x4.CreateTranslation(p),
                warm * (0.7f + 0.5f * fade)), Math.Clamp(0.7f * fade, 0f, 0.75f), true);
        }
    }

    /// <summary>
    /// Pet Heal landed: a warm rain of green motes falling over the caster — brighter and
    /// wider than a feed. Each mote falls from above the head down to the ground, and the
    /// whole thing fades out over the last 0.3 of its age so a queued next cast reads cleanly.
    /// </summary>
    private void DrawPetHealSprinkle(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z);
        Vector3 glowColor = new Vector3(0.45f, 1.00f, 0.55f);
        int n = 16;
        for (int i = 0; i < n; i++) {
            float ang = i * 1.7f;
            // Each mote has its own phase & height band so the rain reads as many falling
            // motes, not one synchronized wall.
            float phase = (age * 1.35f + i * 0.083f) % 1f;          // 0 top, 1 ground
            // The mote falls from 2.40 above the ground to 0.20 above it as phase goes from 0 to
            // 1.
            float y = ground + 2.40f - phase * 2.20f;
            // (i*37 % 10) gives a spread of digits 0 to 9 across the motes. Scaled, this puts each
            // mote's radius between 0.15 and 0.555. For example, i = 1 gives 7, so r = 0.465.
            float r = 0.15f + (i * 37 % 10) / 10f * 0.45f;
            float ang2 = ang * 2.399f + age * 0.8f;
            Vector3 p = new Vector3(pos.X + MathF.Cos(ang2) * r, y, pos.Z + MathF.Sin(ang2) * r);
            float moteFade = MathF.Sin(phase * MathF.PI);
            // alpha stays at 1 until age 0.7, then falls linearly to 0 at age 1. For example, age
            // 0.85 gives 0.5.
            float alpha = 1f - Math.Clamp((age - 0.7f) / 0.3f, 0f, 1f);
            Glow(() => {
                Draw(_orb, Matrix4x4.CreateScale(0.06f + 0.05f * moteFade) * Matrix4x4.CreateTranslation(p),
                    glowColor * (0.8f + 0.5f * moteFade));
            }, Math.Clamp(0.85f * moteFade * alpha, 0f, 0.8f), true);
        }
    }

    /// <summary>Grappling Hook fired: a quick pale burst at the muzzle as the line shoots in.</summary>
    private void DrawHookBurst(Vector3 pos, float yaw, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 1.0f;
        float fade = 1f - age;
        Matrix4x4 aim = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z);
        for (int i = 0; i < 6; i++) {                       // brief straight line shooting away from the player
            // Negative z places the segments behind the origin along the aimed direction, spaced
            // 0.35 apart, matching each box's 0.35 length so they join into one line.
            float d = -i * 0.35f;
            Draw(_box, Matrix4x4.CreateScale(0.05f, 0.05f, 0.35f) * Matrix4x4.CreateTranslation(0f, 0f, d) * aim,
                new Vector3(0.65f, 0.55f, 0.35f));
        }
        Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.22f * fade) * aim, new Vector3(0.90f, 0.80f, 0.50f)),
             Math.Clamp(0.6f * fade, 0.1f, 0.7f), true);
    }

    /// <summary>Hunter Trap: a ring of iron spikes on the ground that brightens with progress;
    /// when snapped it turns hot orange and a faint glow lingers.</summary>
    private void DrawTrap(Vector3 pos, float progress, bool snapped) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 0.1f;
        // Progress is clamped to 0..1, so snap simply equals the clamped progress. The spikes
        // brighten from 0.6 to 1.0 of their base color as it grows.
        float armed = 1f - Math.Clamp(progress, 0f, 1f);
        float snap = 1f - armed;
        Vector3 iron = snapped ? new Vector3(0.9f, 0.5f, 0.2f) : new Vector3(0.6f, 0.5f, 0.3f);
        // Jaw spikes around the rim.
        for (int i = 0; i < 8; i++) {
            float ang = i / 8f * MathF.Tau;
            // Each box is stretched along its local z before the yaw rotation, so every spike lies
            // along a direction set by its angle around the ring.
            Matrix4x4 m = Matrix4x4.CreateScale(0.06f, 0.06f, 0.9f) * Matrix4x4.CreateRotationY(ang)
                        * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * 0.7f, ground + 0.05f,
                                                       pos.Z + MathF.Sin(ang) * 0.7f);
            Draw(_box, m, iron * (0.6f + 0.4f * snap));
        }
        if (snapped) {
            Glow(() => Draw(_disc, Matrix4x4.CreateScale(3f, 1f, 3f)
                * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z), new Vector3(0.9f, 0.6f, 0.3f)),
                Math.Clamp(0.6f * snap, 0.1f, 0.7f), true);
        }
    }

    /// <summary>Explosive Shot detonates: a hot orange blast that swells and sinks.</summary>
    private void DrawExplosion(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 0.6f;
        float fade = 1f - age;
        float radius = 0.5f + age * 3.5f;
        Glow(() => {
            Draw(_orb, Matrix4x4.CreateScale(1.1f * fade) * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z),
                new Vector3(1f, 0.75f, 0.25f));
            // The blast disc sits 0.5 below the core, at about ground + 0.1, so it lies on the
            // terrain rather than floating at core height.
            Draw(_disc, Matrix4x4.CreateScale(radius * 2f, 1f, radius * 2f)
                * Matrix4x4.CreateTranslation(pos.X, ground - 0.5f, pos.Z), new Vector3(1f, 0.50f, 0.12f));
        }, Math.Clamp(0.8f * fade, 0.1f, 0.9f), true);
        for (int i = 0; i < 14; i++) {                                 // flung debris rising off the blast
            float ang = i * 2.399f;
            // i % 3 gives three rings of debris at 0.5, 0.75 and 1.0 of 0.8 times the radius. i %
            // 4 staggers their heights in steps of 0.2.
            float reach = radius * 0.8f * (0.5f + (i % 3) * 0.25f);
            float rise = age * 1.5f + (i % 4) * 0.2f;
            Draw(_orb, Matrix4x4.CreateScale(0.14f * fade)
                * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * reach, ground + rise, pos.Z + MathF.Sin(ang) * reach),
                i % 2 == 0 ? new Vector3(1f, 0.6f, 0.15f) : new Vector3(0.9f, 0.85f, 0.40f));
        }
    }

    /// <summary>Flamestrike detonates: a spreading ring of fire with embers flung up off it.</summary>
    private void DrawFlamestrike(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 0.1f;
        float fade = 1f - age;
        float radius = 1.2f + age * 3.5f;
        Glow(() => Draw(_disc, Matrix4x4.CreateScale(radius * 2f, 1f, radius * 2f)
            * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z), new Vector3(1f, 0.50f, 0.12f)),
            Math.Clamp(0.7f * fade, 0.1f, 0.85f), true);                // scorched ring on the ground
        for (int i = 0; i < 16; i++) {                                 // embers rising off the ring
            float ang = i * 2.399f;
            // ((i % 3) / 2f) is 0, 0.5 or 1, so embers land at 0.4, 0.7 or 1.0 of the radius.
            float reach = radius * (0.4f + 0.6f * ((i % 3) / 2f));
            float rise = 0.4f + age * 2.4f + (i % 5) * 0.2f;
            Draw(_orb, Matrix4x4.CreateScale(0.16f * fade)
                * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * reach, ground + rise, pos.Z + MathF.Sin(ang) * reach),
                i % 3 == 0 ? new Vector3(1f, 0.90f, 0.50f) : new Vector3(1f, 0.45f, 0.10f));
        }
    }

    /// <summary>Frost Nova detonates: a pale ice ring that expands, ringed by shrinking ice shards.</summary>
    private void DrawFrostNova(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 0.1f;
        float fade = 1f - age;
        float radius = 0.8f + age * 4.5f;
        Glow(() => {
            Draw(_disc, Matrix4x4.CreateScale(radius * 2f, 1f, radius * 2f)
                * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z), new Vector3(0.5f, 0.8f, 1f));
        }, Math.Clamp(0.7f * fade, 0.1f, 0.8f), true);
        for (int i = 0; i < 12; i++) {                                  // ice shards ringing out
            float ang = i / 12f * MathF.Tau + age * 1.5f;
            float reach = radius * 0.9f;
            // Shards shrink to zero length as the ring expands, so they disappear by the end of
            // the effect.
            float len = 0.6f * fade;
            Matrix4x4 m = Matrix4x4.CreateScale(0.12f, len, 0.12f)
                        * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * reach, ground + 0.3f, pos.Z + MathF.Sin(ang) * reach);
            Draw(_cone, m, new Vector3(0.75f, 0.92f, 1f));
        }
    }

    /// <summary>Rain of Arrows landed: arrows raining down over the area as it expands.</summary>
    private void DrawVolley(Vector3 pos, float age) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 0.1f;
        float fade = 1f - age;
        float radius = 1f + age * 3.8f;
        for (int i = 0; i < 18; i++) {
            float ang = i * 2.399f;
            // (i % 4)/3 sets four distances from the center: 0.2, 0.47, 0.73 and 1.0 of the
            // radius.
            float reach = radius * (0.2f + 0.8f * ((i % 4) / 3f));
            // rise reaches 0 at age 0.75. Arrows stop being drawn after that instead of going
            // below the ground.
            float rise = 6f - age * 8f;                                // arrows fall from above, then out
            if (rise < 0f) continue;
            Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.50f) * Matrix4x4.CreateRotationX(1.2f)
                     * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * reach, ground + rise, pos.Z + MathF.Sin(ang) * reach),
                new Vector3(0.6f, 0.45f, 0.25f) * (0.6f + 0.4f * fade));
        }
    }

    /// <summary>Arcane Explosion: a tight ring blasting outward (faint, around the caster).</summary>
    private void DrawShockwave(Vector3 pos, float age, Vector3 color) {
        float ground = WorldGen.Height(pos.X, pos.Z) + 0.1f;
        float radius = 0.6f + age * 7.5f;
        float fade = 1f - age;
        Glow(() => {
            Draw(_disc, Matrix4x4.CreateScale(radius * 2f, 1f, radius * 2f)
                * Matrix4x4.CreateTranslation(pos.X, ground, pos.Z), color);
            // The inner ring is drawn 0.05 higher than the outer one, so the two coplanar discs
            // don't z-fight.
            Draw(_disc, Matrix4x4.CreateScale(radius * 1.3f, 1f, radius * 1.3f)
                * Matrix4x4.CreateTranslation(pos.X, ground + 0.05f, pos.Z), color * 1.2f);
        }, Math.Clamp(0.7f * fade, 0.1f, 0.8f), true);
        for (int i = 0; i < 10; i++) {                                  // sparks racing with it
            float ang = i / 10f * MathF.PI * 2f;
            float reach = radius * 0.9f;
            float rise = age * 1.6f;
            Draw(_orb, Matrix4x4.CreateScale(0.12f * fade) * Matrix4x4.CreateTranslation(
                pos.X + MathF.Cos(ang) * reach, ground + rise, pos.Z + MathF.Sin(ang) * reach), color);
        }
    }

    /// <summary>Charge trail: a fading streak of motes behind the caster as he dashes.</summary>
    private void DrawChargeTrail(Vector3 pos, float yaw, float age) {
        float chest = WorldGen.Height(pos.X, pos.Z) + 0.9f;
        float fade = 1f - age;
        Matrix4x4 aim = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(pos.X, chest, pos.Z);
        Glow(() => {
            for (int i = 0; i < 5; i++) {                                   // motes strung out behind
                float len = -i * 0.5f;
                // Trailing motes shrink by 0.03 per step, with a floor of 0.05. That keeps them
                // from reaching zero or negative scale as fade drops.
                Draw(_orb, Matrix4x4.CreateScale(MathF.Max(0.05f, 0.3f * fade - i * 0.03f))
                           * Matrix4x4.CreateTranslation(0f, 0f, len) * aim, new Vector3(1f, 0.85f, 0.4f));
            }
        }, Math.Clamp(0.6f * fade, 0.1f, 0.7f), true);
    }

    /// <summary>Rend landed on a mob: a brief red burst showing the ripping tear.</summary>
    private void DrawRendBurst(Vector3 pos, float age) {
        float chest = WorldGen.Height(pos.X, pos.Z) + 1.1f;
        float fade = 1f - age;
        Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.5f * fade) * Matrix4x4.CreateTranslation(pos.X, chest, pos.Z),
            new Vector3(0.85f, 0.12f, 0.12f)), Math.Clamp(0.6f * fade, 0.1f, 0.7f), true);
        for (int i = 0; i < 6; i++) {
            float ang = i / 6f * MathF.PI * 2f;
            float rad = 0.3f + age * 0.8f;
            Draw(_orb, Matrix4x4.CreateScale(0.10f * fade)
                * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(ang) * rad, chest - age * 0.6f, pos.Z + MathF.Sin(ang) * rad),
                new Vector3(0.7f, 0.08f, 0.08f));
        }
    }

    /// <summary>Fireball firing as it flies: a swirling sphere of fire with a bright core, a long
    /// trailing tongue and embers spitting off it - reads as a flaming ball, not a line of orbs.</summary>
    private void DrawFirebolt(Matrix4x4 aim, float time, float pulse) {
        // The flicker stays between 0.64 and 1.0 and never collapses the core to nothing.
        float flicker = 0.82f + 0.18f * MathF.Sin(time * 28f);            // fast fire licking
        Glow(() => {                                                       // lick halo around the ball
            Draw(_orb, Matrix4x4.CreateScale(0.72f * pulse) * Matrix4x4.CreateTranslation(0f, 0f, 0.05f) * aim,
                new Vector3(1f, 0.35f, 0.05f));                          // hot core of the halo
            Draw(_orb, Matrix4x4.CreateScale(0.38f) * Matrix4x4.CreateTranslation(0f, 0f, -0.35f) * aim,
                new Vector3(1f, 0.22f, 0.02f));
        }, 0.38f, true);
        Draw(_orb, Matrix4x4.CreateScale(0.22f * flicker)                 // bright white-hot core
            * Matrix4x4.CreateTranslation(0f, 0f, 0.28f) * aim, new Vector3(1f, 0.95f, 0.72f));
        Draw(_orb, Matrix4x4.CreateScale(0.16f) * Matrix4x4.CreateTranslation(0f, 0f, 0.38f) * aim, new Vector3(1f, 1f, 0.9f));
        // Layered flames around the ball, each rolled on its own: a base close to the ball,
        // a curling tongue further out, a wispy tip.
        Flame(aim, 0.05f, 0.62f, 0.20f * flicker, 0.10f, new Vector3(1f, 0.72f, 0.18f));
        // Roll angles grow with time at different rates and signs, so the tongues turn against
        // each other instead of spinning as one piece.
        Flame(aim, -0.18f, 0.78f, 0.28f * pulse, time * 6f, new Vector3(1f, 0.42f, 0.06f));
        Flame(aim, -0.42f, 0.70f, 0.22f * flicker, -time * 5f, new Vector3(0.85f, 0.18f, 0.02f));
        Flame(aim, -0.55f, 0.45f, 0.12f, time * 9f, new Vector3(0.55f, 0.08f, 0.02f));
        // Embers / sparks thrown back off the ball as it flies.
        for (int i = 0; i < 4; i++) {
            float a = MathF.Sin(time * 16f + i * 1.7f) * 0.06f;
            float b = MathF.Cos(time * 13f + i) * 0.05f;
            float z = -0.15f - i * 0.16f;
            Draw(_orb, Matrix4x4.CreateScale(0.07f + i * 0.01f) * Matrix4x4.CreateTranslation(a, b, z) * aim,
                i < 2 ? new Vector3(1f, 0.80f, 0.30f) : new Vector3(1f, 0.30f, 0.05f));
        }
    }

    /// <summary>Frostbolt firing as it flies: an ice core with spinning shard whorls and
    /// tiny orbiting shard bits - reads as a spinning icicle, not a line of little spheres.</summary>
    private void DrawFrostbolt(Matrix4x4 aim, float time, float pulse) {
        float spin = time * 3.2f;
        Glow(() => {                                                       // cool halo around the bolt
            Draw(_orb, Matrix4x4.CreateScale(0.62f * pulse) * aim, new Vector3(0.45f, 0.75f, 1f));
            Draw(_disc, Matrix4x4.CreateScale(0.7f, 1f, 0.7f) * Matrix4x4.CreateRotationX(1.2f)
                      * Matrix4x4.CreateTranslation(0f, 0f, -0.25f) * aim, new Vector3(0.75f, 0.9f, 1f));
        }, 0.32f, true);
        // Spinning shard whorls, each at a slightly different length/roll so the spin
        // catches the eye as it travels.
        Matrix4x4 whorl = Matrix4x4.CreateRotationZ(spin) * aim;          // forward pinwheel
        Shard(whorl, 0.55f, 0.16f, 0f, new Vector3(0.72f, 0.90f, 1f));
        Shard(whorl, 0.28f, 0.08f, 0.4f, new Vector3(0.95f, 0.98f, 1f));   // inner sparkle
        Draw(_orb, Matrix4x4.CreateScale(0.14f) * Matrix4x4.CreateTranslation(0f, 0f, 0.05f) * aim,
            new Vector3(0.95f, 0.98f, 1f));                              // white-hot core
        // Tiny shard bits tumbling around the bolt's flanks.
        for (int i = 0; i < 3; i++) {
            float ang = spin * 1.4f + i * MathF.Tau / 3f;
            float r = 0.28f;
            float x = MathF.Cos(ang) * r, y = MathF.Sin(ang) * r;
            Matrix4x4 m = Matrix4x4.CreateScale(0.08f, 0.22f, 0.08f) * Matrix4x4.CreateRotationZ(ang)
                        * Matrix4x4.CreateTranslation(x, y, MathF.Sin(time * 4f + i) * 0.08f) * aim;
            Draw(_cone, m, new Vector3(0.82f, 0.94f, 1f));
        }
        // Icy vapor trail: spaced icy droplets left behind, pale and cool.
        for (int i = 0; i < 3; i++) {
            float z = -0.20f - i * 0.14f;
            float w = MathF.Sin(time * 8f + i * 2f) * 0.05f;
            Draw(_orb, Matrix4x4.CreateScale(0.06f) * Matrix4x4.CreateTranslation(w, -w, z) * aim,
                new Vector3(0.85f, 0.95f, 1f));
        }
    }

    /// <summary>Smite: a warm holy burst then a radiant cross projected from the caster — a vertical
    /// beam, a crossbeam, a floating gilded cross, and orbiting sparks — READING as a holy miracle
    /// rather than a neon health-cross.</summary>
    private void DrawSmite(Matrix4x4 aim, float time, float pulse) {
        // Soft holy gold-white palette (not neon green/cyan).
        Vector3 gold = new Vector3(1.0f, 0.90f, 0.52f);
        Vector3 pale = new Vector3(1.0f, 1.0f, 0.88f);
        Vector3 warm = new Vector3(1.0f, 0.72f, 0.26f);
        float spin = time * 3.0f;

        // Warm gold-white halo behind the cross.
        Glow(() => {
            Draw(_orb, Matrix4x4.CreateScale(0.95f * pulse, 0.95f * pulse, 1.3f * pulse) * aim, gold);
            Draw(_cone, Matrix4x4.CreateScale(0.5f, 2.2f, 0.5f) * Matrix4x4.CreateRotationX(MathF.PI / 2f)
                      * Matrix4x4.CreateTranslation(0f, 0f, 0.45f) * aim, warm);
            Draw(_disc, Matrix4x4.CreateScale(1.7f, 1f, 1.7f) * Matrix4x4.CreateRotationX(MathF.PI / 2f + 0.55f) * aim,
                pale);
        }, 0.42f, true);

        // 1) Vertical beam (long warm pale spear) + a gold sword point at the top.
        Draw(_cone, Matrix4x4.CreateScale(0.24f, 1.35f, 0.24f) * Matrix4x4.CreateRotationX(MathF.PI / 2f)
                  * Matrix4x4.CreateTranslation(0f, 0f, 0.45f) * aim, pale);
        Draw(_cone, Matrix4x4.CreateScale(0.18f, 0.85f, 0.18f) * Matrix4x4.CreateRotationX(-MathF.PI / 2f)
                  * Matrix4x4.CreateTranslation(0f, 0f, -0.28f) * aim, gold);
        Draw(_orb, Matrix4x4.CreateScale(0.36f * pulse) * Matrix4x4.CreateTranslation(0f, 0f, 0.92f) * aim, pale);

        // 2) Horizontal crossbeam (spinning arms across the vertical beam).
        for (int c = 0; c < 4; c++) {
            float rot = spin + c * MathF.PI / 2f;
            // Arms alternate between lengths 0.7 and 0.5 and between pale and gold, so the
            // spinning cross reads with a long and a short pair.
            float a = (c & 1) == 0 ? 0.7f : 0.5f;
            Matrix4x4 m = Matrix4x4.CreateScale(0.10f, a, 0.10f) * Matrix4x4.CreateRotationZ(rot)
                        * Matrix4x4.CreateTranslation(0f, 0f, 0.05f) * aim;
            Draw(_cone, m, (c & 1) == 0 ? pale : gold);
        }
        // Cap arms (three outward tips) over the crossbeam.
        for (int s = 0; s < 3; s++) {
            float rot = spin * 1.6f + s * (MathF.PI * 2f / 3f);
            // The cap arms turn 1.6 times faster than the crossbeam, so they slip past its arms.
            Matrix4x4 p = Matrix4x4.CreateScale(0.12f, 0.20f, 0.12f) * Matrix4x4.CreateRotationZ(rot)
                        * Matrix4x4.CreateTranslation(MathF.Cos(rot) * 0.42f, MathF.Sin(rot) * 0.42f, 0.05f) * aim;
            Draw(_cone, p, pale);
        }

        // 3) Wavering motes trailing behind the cross.
        for (int i = 0; i < 5; i++) {
            float z = -0.35f - i * 0.30f;
            float wx = MathF.Sin(time * 14f + i * 1.7f) * 0.07f;
            float wy = MathF.Cos(time * 12f + i * 2.1f) * 0.07f;
            Draw(_orb, Matrix4x4.CreateScale(MathF.Max(0.03f, 0.09f - i * 0.012f)) * Matrix4x4.CreateTranslation(wx, wy, z) * aim,
                i % 2 == 0 ? pale : warm);
        }
    }

    /// <summary>One flame tongue: a cone lengthwise along the caster's eye line with its
    /// base pushed behind the emitter (negative z) and tip out front, rolled by the given angle.</summary>
    private void Flame(Matrix4x4 aim, float z, float length, float radius, float roll, Vector3 color) {
        // Matrices compose left to right: scale, then tip the cone's y axis onto -z... then roll
        // about z, then offset along the eye line, then aim. Reordering this would move the roll
        // or offset into world space.
        Matrix4x4 m = Matrix4x4.CreateScale(radius, length, radius)
                    * Matrix4x4.CreateRotationX(-MathF.PI / 2f) * Matrix4x4.CreateRotationZ(roll)
                    * Matrix4x4.CreateTranslation(0f, 0f, z)
                    * aim;
        Draw(_cone, m, color);
    }

    /// <summary>One icicle shard at a fixed pose: a narrowing cone with a small reversed
    /// cone joined at the base so it reads as an ice crystal, not a traffic cone.</summary>
    private void Shard(Matrix4x4 aim, float length, float radius, float roll, Vector3 color) {
        Matrix4x4 m = Matrix4x4.CreateScale(radius, length, radius)
                    * Matrix4x4.CreateRotationX(-MathF.PI / 2f) * Matrix4x4.CreateRotationZ(roll)
                    * aim;
        // The second cone points the other way (+pi/2), is 0.55 as long and 0.85 as wide, and
        // shares the base pivot to form the crystal's back end.
        Matrix4x4 m2 = Matrix4x4.CreateScale(radius * 0.85f, length * 0.55f, radius * 0.85f)
                     * Matrix4x4.CreateRotationX(MathF.PI / 2f) * Matrix4x4.CreateRotationZ(roll)
                     * aim;
        Draw(_cone, m, color);
        Draw(_cone, m2, color * 0.85f);
    }

    /// <summary>Runs the given draws as a translucent glow: blended, without depth writes, at the given alpha.</summary>
    private void Glow(System.Action draw, float alpha, bool additive) {
        // Order matters: blending is enabled and depth writes switched off before the callback
        // runs, then alpha is reset to 1 and depth and blend restored. Every effect draws opaque
        // shapes after a Glow, so skipping the reset would leave later draws translucent and
        // unable to occlude. With additive true the blend is SrcAlpha, One, so overlapping glows
        // only brighten; the false path uses normal alpha blending.
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, additive ? BlendingFactor.One : BlendingFactor.OneMinusSrcAlpha);
        // Glow shapes still depth-test against the scene but don't write depth, so a halo never
        // hides the solid parts drawn after it in the same effect.
        _glContext.DepthMask(false);
        _glContext.Uniform1(_uAlpha, alpha);
        draw();
        _glContext.Uniform1(_uAlpha, 1f);
        _glContext.DepthMask(true);
        _glContext.Disable(EnableCap.Blend);
    }
}
