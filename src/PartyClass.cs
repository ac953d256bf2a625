/*
 * Maps a party class index to a display name, color variants and a generated icon. The index is
 * always passed through Clamp first, so any value outside the five entries falls back to
 * Unassigned. Textures and sprites are drawn once per class and then cached. PartyHudStatus checks
 * an incoming companion status and throws IOException when a field is out of bounds.
 */
using System;
using System.IO;
using UnityEngine;

namespace FateDiagnostics;

internal static class PartyClass
{
    /// <summary>
    /// The order of these names fixes the class indices 0 to 4 used by Colors, the icon shapes and
    /// Validate.
    /// </summary>
    internal static readonly string[] Names = { "Unassigned", "Wizard", "Fighter", "Archer", "Assassin" };
    private static readonly Color[] Colors =
    {
        new(.55f, .78f, 1), new(.38f, .34f, 1), new(1, .43f, .08f),
        new(.40f, .95f, .22f), new(.66f, .13f, .28f)
    };
    private static readonly Texture2D[] textures = new Texture2D[5];
    private static readonly Sprite[] sprites = new Sprite[5];

    /// <summary>
    /// Out-of-range values map to 0, not to the nearest end: both Clamp(7) and Clamp(-1) return 0.
    /// </summary>
    internal static int Clamp(int value) => value < 0 || value >= Names.Length ? 0 : value;
    internal static Color Tint(int value) => Colors[Clamp(value)];
    /// <summary>
    /// Blends 10% toward white; for example, Tint(0) (.55, .78, 1) becomes about (.595, .802, 1).
    /// </summary>
    internal static Color RingTint(int value) => Color.Lerp(Tint(value), Color.white, .10f);
    /// <summary>
    /// Unassigned keeps its raw light blue, while the other classes are recomputed at 56%
    /// lightness.
    /// </summary>
    internal static Color EdgeTint(int value) => Clamp(value) == 0 ? Tint(0) : Tone(Tint(value), .56f, .90f);
    internal static Color MenuTint(int value) => Tone(Tint(value), .27f, .90f);
    /// <summary>
    /// Class 1 gets hand-picked purples, because its raw tint is a deep blue; the other classes use
    /// the menu tone on parchment and the edge tone elsewhere.
    /// </summary>
    internal static Color NameTint(int value, bool parchment = false) => Clamp(value) == 1
        ? (parchment ? new Color(.35f, .20f, .64f) : new Color(.67f, .56f, 1))
        : (parchment ? MenuTint(value) : EdgeTint(value));

    /// <summary>Map a bright marker into a shade at a fixed lightness.</summary>
    private static Color Tone(Color source, float light, float saturationScale)
    {
        var max = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
        var min = Mathf.Min(source.r, Mathf.Min(source.g, source.b));
        // A gray source has no hue, so the result is a gray at the requested lightness.
        if (max - min < .001f) return new(light, light, light, 1);

        var sourceLightness = (max + min) / 2;
        // This is HSL saturation, computed from the source's own lightness. For class 2 (1, .43,
        // .08): lightness is .54 and saturation is .92 / .92 = 1, which the scale of .9 reduces to
        // .9.
        var saturation = (max - min) / (1 - Mathf.Abs(2 * sourceLightness - 1));
        Color.RGBToHSV(source, out var hue, out _, out _);
        saturation = Mathf.Clamp01(saturation * saturationScale);

        // Deterministic HSL construction keeps every roster tint at fixed lightness.
        var chroma = (1 - Mathf.Abs(2 * light - 1)) * saturation;
        // Continuing the class 2 example at lightness .27: chroma is .486, and the hue of about
        // .063 gives a second value of about .185.
        var second = chroma * (1 - Mathf.Abs(hue * 6 % 2 - 1));
        var match = light - chroma / 2;
        Color baseRgb = hue < 1f / 6 ? new(chroma, second, 0) :
            hue < 2f / 6 ? new(second, chroma, 0) :
            hue < 3f / 6 ? new(0, chroma, second) :
            hue < 4f / 6 ? new(0, second, chroma) :
            hue < 5f / 6 ? new(second, 0, chroma) : new(chroma, 0, second);
        // match is .027, so MenuTint(2) comes out near (.51, .21, .03).
        return new(baseRgb.r + match, baseRgb.g + match, baseRgb.b + match, 1);
    }

    internal static Sprite Icon(int value)
    {
        // Texture is called only so that it fills the sprite cache as a side effect.
        value = Clamp(value); Texture(value); return sprites[value];
    }

    internal static Texture2D Texture(int value)
    {
        // Unity's overloaded bool test also treats a destroyed texture as missing, so that texture
        // is rebuilt along with its sprite.
        value = Clamp(value); if (textures[value]) return textures[value];
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            // Samples at pixel centers in 0..1 space, so every shape below is written in
            // normalized coordinates.
            float u = (x + .5f) / 64, v = (y + .5f) / 64;
            bool ink = false;
            if (value == 0) ink = v is > .22f and < .55f && u is > .29f and < .73f ||
                Line(u, v, .34f, .50f, .29f, .79f, .045f) || Line(u, v, .45f, .51f, .43f, .90f, .045f) ||
                Line(u, v, .56f, .52f, .58f, .93f, .045f) || Line(u, v, .67f, .50f, .73f, .82f, .045f) ||
                Line(u, v, .33f, .34f, .16f, .52f, .06f) || (v is > .08f and < .25f && u is > .38f and < .65f);
            if (value == 1) ink = Line(u, v, .35f, .12f, .58f, .73f, .045f) || Disc(u, v, .6f, .81f, .105f) || Line(u, v, .45f, .7f, .71f, .78f, .035f);
            if (value == 2) ink = v > .12f && v < .72f && Math.Abs(u-.63f) < .24f && (v > .4f || Math.Abs(u-.63f) < (v-.12f)*.86f) || Line(u, v, .18f, .18f, .43f, .84f, .035f) || Line(u, v, .12f, .36f, .38f, .27f, .035f) || Disc(u, v, .16f, .13f, .05f) || Line(u, v, .43f, .84f, .46f, .94f, .027f);
            if (value == 3) { var bow = .30f + .38f * (1 - 4 * (v - .5f) * (v - .5f)); ink = v > .12f && v < .88f && (Math.Abs(u - bow) < .035f || Math.Abs(u - .30f) < .020f) || Line(u, v, .18f, .5f, .86f, .5f, .025f) || Line(u, v, .73f, .62f, .86f, .5f, .027f) || Line(u, v, .73f, .38f, .86f, .5f, .027f); }
            if (value == 4) ink = v > .40f && v < .91f && Math.Abs(u - .5f) < (.91f - v) * .29f || Line(u, v, .30f, .39f, .70f, .39f, .040f) || Line(u, v, .50f, .16f, .50f, .36f, .050f) || Disc(u, v, .50f, .12f, .060f);
            // The icon is a white-on-transparent mask, tinted later by whatever renders it.
            pixels[y * 64 + x] = ink ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
        }
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Fate.Class." + Names[value], filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        // Apply with the second argument true drops the CPU copy, so the pixels cannot be read
        // back after caching.
        texture.SetPixels32(pixels); texture.Apply(false, true); textures[value] = texture;
        sprites[value] = Sprite.Create(texture, new(0, 0, 64, 64), new(.5f, .5f)); return texture;
    }

    private static bool Disc(float x, float y, float cx, float cy, float r) => (x-cx)*(x-cx)+(y-cy)*(y-cy) < r*r;

    private static bool Line(float x, float y, float ax, float ay, float bx, float by, float width)
    {
        // Projects the point onto the segment and clamps it to the ends, so the stroke is a
        // capsule of radius width with round caps.
        float vx = bx-ax, vy = by-ay, t = Mathf.Clamp01(((x-ax)*vx + (y-ay)*vy) / (vx*vx+vy*vy));
        return Disc(x, y, ax + t*vx, ay + t*vy, width);
    }
}

/// <summary>Host-authored quiet read model for companion vitals and portrait.</summary>
[Serializable]
internal sealed class PartyHudStatus
{
    public string name;
    public string portrait; // optional base64 64x64 PNG
    public bool ready;
    public float health, maxHealth, mana, maxMana;
    public int partyClass;

    internal void Validate()
    {
        // The 0 to 4 bound matches the five entries in Names.
        if (name == null || name.Length > 48 || partyClass < 0 || partyClass > 4) throw new IOException("Invalid party HUD identity");
        foreach (var value in new[] { health, maxHealth, mana, maxMana })
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > 100000000)
                throw new IOException("Invalid party HUD vitals");
        // A ready companion must have a maximum health of at least 1; the current meters may not
        // exceed their maximums.
        if (health > maxHealth || mana > maxMana || (ready && maxHealth < 1)) throw new IOException("Invalid party HUD meter limits");
        if (portrait != null)
        {
            // 32768 base64 characters decode to at most 24576 bytes, the same limit
            // ValidatePortrait enforces. Malformed base64 makes Convert throw FormatException, not
            // IOException.
            if (portrait.Length > 32768) throw new IOException("Party portrait too large");
            ValidatePortrait(Convert.FromBase64String(portrait));
        }
    }

    internal static void ValidatePortrait(byte[] bytes)
    {
        // Checks fixed header bytes at the start of the data and the width and height fields at
        // offsets 16 and 20. It rejects data that is too short to hold them or larger than the
        // decoded-size cap.
        if (bytes == null || bytes.Length < 33 || bytes.Length > 24576 ||
            bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71 ||
            bytes[4] != 13 || bytes[5] != 10 || bytes[6] != 26 || bytes[7] != 10 ||
            bytes[12] != 73 || bytes[13] != 72 || bytes[14] != 68 || bytes[15] != 82 ||
            bytes[16] != 0 || bytes[17] != 0 || bytes[18] != 0 || bytes[19] != 64 ||
            bytes[20] != 0 || bytes[21] != 0 || bytes[22] != 0 || bytes[23] != 64)
            throw new IOException("Party portrait must be a bounded 64x64 PNG");
    }
}
