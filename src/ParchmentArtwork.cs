/*
 * Builds a parchment texture as raw RGBA bytes, with a wavy edge that fades to transparency, a
 * tinted grain, a vertical ink border and a compass-like ornament. It uses no random source, only
 * a coordinate hash, so the same size always yields the same bytes. Ornaments are drawn last by
 * darkening pixels already filled in.
 */
using System;
using UnityEngine;

namespace FateDiagnostics;

/// <summary>Deterministic warm parchment sheet with inked decorative frame.</summary>
internal static class ParchmentArtwork
{
    /// <summary>
    /// Integer hash of a coordinate pair scaled to 0..1. The unsigned shifts and unchecked overflow
    /// make it depend only on the inputs.
    /// </summary>
    private static double Noise(int x, int y)
    {
        unchecked
        {
            int n = x * 374761393 + y * 668265263 + 1777;
            n = (n ^ (n >>> 13)) * 1274126177;
            n = n ^ (n >>> 16);
            return (uint)n / 4294967295.0;
        }
    }

    /// <summary>
    /// Output is row-major, four bytes per pixel. Pixels outside the frame are skipped and keep the
    /// array's zero value, which makes them fully transparent.
    /// </summary>
    internal static byte[] Generate(int w, int h)
    {
        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            // The left, right, top and bottom borders each wobble with two sine waves plus coarse
            // noise. Dividing the coordinate by 4 or 5 holds each noise value over several pixels.
            double fx = 9 + 3 * Math.Sin(y * .067) + 2 * Math.Sin(y * .241) + Noise(y / 4, 11) * 4;
            double fr = w - 10 + 3 * Math.Sin(y * .083) + 2 * Math.Sin(y * .197) - Noise(y / 5, 27) * 4;
            double ft = 9 + 3 * Math.Sin(x * .080) + 2 * Math.Sin(x * .210) + Noise(x / 5, 5) * 4;
            double fb = h - 10 + 3 * Math.Sin(x * .071) + 2 * Math.Sin(x * .220) - Noise(x / 4, 9) * 4;
            // d is the distance inward from the nearest border; a negative value means the pixel
            // lies outside the sheet.
            double d = Math.Min(Math.Min(x - fx, fr - x), Math.Min(y - ft, fb - y));
            if (d < 0) continue;

            // Darkening toward the edges: 0.36 at d = 0, falling to about 0.13 at d = 12.
            double edge = Math.Exp(-d / 12) * .36;
            double grain = (Noise(x / 33, y / 41) - .5) * .035 + (Noise(x / 8, y / 9) - .5) * .018;
            double stain = (Noise(x, y) - .5) * .028;
            // warm highlight and soft foxing spots, far below caption contrast
            double spots = .018 * Math.Exp(-Math.Pow((x - w * .49) / 2.5, 2)) +
                           .012 * Math.Exp(-Math.Pow((y - h * .48) / 3.0, 2));
            double shade = grain + stain - edge - spots;
            int index = (y * w + x) * 4;
            pixels[index + 0] = (byte)Math.Max(0, Math.Min(255, (.90 + shade) * 255));
            pixels[index + 1] = (byte)Math.Max(0, Math.Min(255, (.80 + shade) * 255));
            pixels[index + 2] = (byte)Math.Max(0, Math.Min(255, (.60 + shade) * 255));
            // Alpha ramps from 51 at d = 0 to fully opaque once d reaches 0.8, which softens the
            // edge.
            pixels[index + 3] = (byte)(Math.Min(1, d + .2) * 255);
        }

        // Draw borders and ornaments directly into the pixel buffer.
        for (int set = 0; set < 4; set++) for (int y = 30; y < h - 30; y++)
        {
            // Four wavy vertical strokes start near 86% of the width, each offset 11 pixels
            // further right, and leave 30 rows clear at the top and bottom.
            int x = (int)(w * .86 + set * 11 + Math.Sin(y * .024 + set) * 12 + Math.Sin(y * .065) * 4);
            Ink(pixels, w, h, x, y, .090);
        }
        // The ring is centered at 83% of the width and 86% of the height, with a radius of 7.8% of
        // the width.
        int cx = (int)(w * .83), cy = (int)(h * .86); double major = w * .078;
        for (int i = 0; i < 360; i++)
        {
            double angle = i * Math.PI / 180;
            Ink(pixels, w, h, cx + (int)(Math.Cos(angle) * major), cy + (int)(Math.Sin(angle) * major), .20);
        }
        for (int i = 0; i < 8; i++)
        {
            // Eight spokes at 45-degree steps alternate between 1.25 and 0.75 of the ring radius.
            double angle = i * Math.PI / 4, length = major * (i % 2 == 0 ? 1.25 : .75);
            for (int r = 0; r < length; r++) Ink(pixels, w, h, cx + (int)(Math.Cos(angle) * r), cy + (int)(Math.Sin(angle) * r), .20);
        }
        return pixels;
    }

    private static void Ink(byte[] pixels, int w, int h, int x, int y, double opacity)
    {
        // Points outside the image are ignored. Each call multiplies RGB by 1 - opacity and leaves
        // alpha alone, so a pixel hit twice gets darker.
        if (x < 0 || x >= w || y < 0 || y >= h) return;
        int index = (y * w + x) * 4;
        for (int channel = 0; channel < 3; channel++)
            pixels[index + channel] = (byte)(pixels[index + channel] * (1 - opacity));
    }
}
