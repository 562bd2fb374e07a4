using UnityEngine;

namespace MELDENEX {
/// <summary>
/// The fishing pond: a basin cut into the terrain around a centre point.
///
/// The rim is not a plain circle. Its radius varies around the centre with a
/// few low-frequency sine terms, so the edge reads as a natural shore rather
/// than a measured curve. Inside the rim the ground is pushed down as a bowl,
/// deepest at the centre and zero at the rim, and water stands at
/// <see cref="WaterLevel"/>.
/// </summary>
public static class Pond {
    // Largest factor the rim can reach over the base radius (1 + 0.10 + 0.07 + 0.04).
    public const float RimMax = 1.21f;

    /// <summary>
    /// The pond centre is the horizontal (x, z) of WorldGenerator.PondPos, so Center.y holds a
    /// world z value.
    /// </summary>
    public static Vector2 Center => new Vector2(WorldGenerator.PondPos.x, WorldGenerator.PondPos.z);

    public static float Radius => GameConfig.PondRadius;
    public static float Depth => GameConfig.PondDepth;
    /// <summary>
    /// The water stands 0.35 m below ground level, so the centre holds 1.2 - 0.35 = 0.85 m of water
    /// and the outer part of the bowl is dry bank.
    /// </summary>
    public static float WaterLevel => GameConfig.PondWaterLevel;

    /// <summary>
    /// Rim radius at angle <paramref name="angle"/> (rad, atan2(z-Zc, x-Xc)), in m.
    /// Deterministic, so every piece of geometry built from it agrees on where
    /// the basin ends.
    /// </summary>
    public static float Rim(float angle)
        => Radius * (1f + 0.10f * Mathf.Sin(2f * angle + 0.7f)
                        + 0.07f * Mathf.Sin(3f * angle + 2.1f)
                        + 0.04f * Mathf.Sin(5f * angle + 4.4f));

    /// <summary>0 at centre, 1 at the local rim (horizontal).</summary>
    public static float Radial(float x, float z) {
        // Center is recomputed on every call, so every shape here follows PondPos if it moves.
        Vector2 c = Center;
        float dx = x - c.x, dz = z - c.y;
        float d = Mathf.Sqrt(dx * dx + dz * dz);
        // Exactly at the centre the angle has no meaning, so the result is fixed at 0 rather than
        // taken from Atan2 of near-zero offsets.
        if (d < 1e-4f) return 0f;
        // A result of 1 means the point is on the rim at that angle. With Radius 14 the rim lies
        // between 14 * 0.79 = 11.06 m and 14 * 1.21 = 16.94 m.
        return d / Rim(Mathf.Atan2(dz, dx));
    }

    /// <summary>Amount to push the ground DOWN at (x,z). 0 outside the rim.</summary>
    public static float BasinDepth(float x, float z) {
        float r = Radial(x, z);
        // This is a parabola: the full 1.2 m at r = 0, 0.9 m at r = 0.5, and 0 at the rim with no
        // step, because 1 - r*r reaches 0 exactly at r = 1.
        return r >= 1f ? 0f : Depth * (1f - r * r);
    }

    /// <summary>
    /// Depth of water at (x,z): how far the basin reaches below the water level.
    /// 0 outside the rim and wherever the basin floor is above the water.
    /// </summary>
    public static float WaterDepth(float x, float z) => Mathf.Max(0f, WaterLevel + BasinDepth(x, z));

    /// <summary>
    /// Distance from the centre, at angle <paramref name="angle"/>, where the
    /// basin floor rises to the water level. Further out the bank is dry.
    ///
    /// BasinDepth(r*Rim(angle)) = -WaterLevel  =>  r = sqrt(1 + WaterLevel/Depth)
    /// </summary>
    public static float WaterLineRadius(float angle) {
        // s is the fraction of the depth that lies above the water: 0.35 / 1.2 = 0.29. The
        // waterline therefore sits at sqrt(0.71) = 0.84 of the rim, about 11.8 m at the base
        // radius. The Max and Clamp01 keep the square root defined if Depth is near 0 or the water
        // level is raised above ground.
        float s = Mathf.Clamp01(-WaterLevel / Mathf.Max(Depth, 1e-3f));
        return Rim(angle) * Mathf.Sqrt(1f - s);
    }

    /// <summary>
    /// Signed metres to the waterline contour: negative = under water, positive =
    /// outside the waterline (dry bank between the waterline and the rim, and beyond).
    /// </summary>
    public static float Shore(float x, float z) {
        // This must stay the same formula as WaterLineRadius, or the shore distance and the drawn
        // waterline will disagree.
        float s = Mathf.Clamp01(-WaterLevel / Mathf.Max(Depth, 1e-3f));
        float line = Mathf.Sqrt(1f - s);
        Vector2 c = Center;
        float dx = x - c.x, dz = z - c.y;
        float r = Mathf.Sqrt(dx * dx + dz * dz);
        // At the centre the angle falls back to 0 instead of Atan2(0, 0). Any finite rim gives a
        // negative, under-water result there.
        float rim = Rim(r < 1e-4f ? 0f : Mathf.Atan2(dz, dx));
        return r - rim * line;
    }

    /// <summary>
    /// 0 inside the basin and up to 1 m past the rim, rising smoothly to 1 over
    /// the following <see cref="FlatRamp"/> metres.
    /// </summary>
    public static float Flat(float x, float z) {
        Vector2 c = Center;
        float dx = x - c.x, dz = z - c.y;
        float d = Mathf.Sqrt(dx * dx + dz * dz);
        float rim = Rim(d < 1e-4f ? 0f : Mathf.Atan2(dz, dx));
        // InverseLerp clamps, so s is 0 out to 1 m past the rim and 1 beyond rim + 6 m. SmoothStep
        // then removes the slope kink at both ends.
        float s = Mathf.InverseLerp(rim + 1f, rim + 1f + FlatRamp, d);
        return Mathf.SmoothStep(0f, 1f, s);
    }

    public const float FlatRamp = 5f;

    /// <summary>Square footprint of the patch, half-width in m.</summary>
    public const float PatchHalf = 22.5f;
    public static bool InPatch(float x, float z) {
        Vector2 c = Center;
        // Both bounds are strict and pulled in by 1 mm, so a point exactly on the patch edge
        // counts as outside.
        return Mathf.Abs(x - c.x) < PatchHalf - 1e-3f && Mathf.Abs(z - c.y) < PatchHalf - 1e-3f;
    }
}
}
