/*
 * Constant camera settings for the client, each given as a default, often with lower and upper
 * bounds, plus fixed slot numbers for the six entries of an NPC color array. Every value is a
 * compile-time constant, so any change takes effect only on rebuild.
 */
using System.Buffers;
using System.Buffers.Binary;
using LiteNetLib;
using LiteNetLib.Utils;
using NAudio.Wave;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;
using System.Text.Json;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>Client camera tunables (display defaults; not network protocol).</summary>
    private static class CameraDefaults
    {
        /// <summary>
        /// Min and Max pairs mark the allowed range around each default, e.g. sensitivity starts at
        /// 1 and may run from 0.1 to 5.
        /// </summary>
        public const float Sensitivity = 1f, SensitivityMin = 0.1f, SensitivityMax = 5f;
        public const bool InvertY = false;
        public const float Distance = 9f, DistanceMin = 4f, DistanceMax = 18f;
        /// <summary>
        /// Smoothing starts at 0, the bottom of its 0 to 1 range.
        /// </summary>
        public const float Smoothing = 0f, SmoothingMax = 1.0f;
        public const float Fov = 80f, FovMin = 60f, FovMax = 110f;
        public const bool Collision = true;
        public const bool Shake = true;
        public const float ShakeFill = 0.09f;
        public const float ShakeHit = 0.22f;
        public const float ShakeSmallSeconds = 0.25f;
        public const float ShakeBigSeconds = 0.45f;
        /// <summary>
        /// Pitch bounds are not symmetric: the range spans -0.2 to 1.15, a total width of 1.35.
        /// </summary>
        public const float PitchMin = -0.2f, PitchMax = 1.15f;
        public const bool SmartCombatCamera = false;
    }

    /// <summary>NPC color array indices: skin, hair, top, pants, boots, hat.</summary>
    private static class NpcColor
    {
        /// <summary>
        /// Count equals one more than the last index (Hat = 5), so it serves as the array length of
        /// 6.
        /// </summary>
        public const int Skin = 0, Hair = 1, Top = 2, Pants = 3, Boots = 4, Hat = 5, Count = 6;
    }
}
