/*
 * Loads a bitmap font from a metrics file and a glyph sheet, caches it by name, and rasterizes
 * strings into textures. Load returns the cached instance or calls Read, which parses key=value
 * metrics, turns each group of four numbers into a glyph rectangle, and converts the decoded sheet
 * into a top-down array of inverted luminance. Measure and Wrap size text by glyph width plus
 * pitch. Render wraps, aligns and places the lines, then copies glyph coverage into the alpha of
 * black pixels in a new texture. A font whose files are missing or cannot be decoded still loads,
 * with no glyphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace VRopter.UI
{
    /// Bitmap fonts extracted byte-exact from TEXTUI.RES. Each font lives as
    /// `<name>.def` (ASCII metrics: RectChars=left,top,right,bottom per glyph,
    /// Pitch=gap between glyphs, Height, StartCharacter) plus `<name>.bmp`
    /// (black glyphs on white; darkness becomes antialiasing coverage).
    public sealed class BitmapFont
    {
        public enum Align { Left, Center, Right }

        /// <summary>
        /// Keyed by the exact name passed to Load; a font that came back empty is cached too, so a
        /// missing file is warned about once per name.
        /// </summary>
        private static readonly Dictionary<string, BitmapFont> cache
            = new Dictionary<string, BitmapFont>();

        public int Height { get; private set; }
        /// <summary>
        /// Distance between the tops of consecutive lines: with Height 12, lines start at rows 0,
        /// 13 and 26.
        /// </summary>
        public int LineStep => Height + 1;   // cockpit line pitch: 1px between lines

        /// <summary>
        /// pitch is added after every glyph, the last included; first is the character code of
        /// rects[0].
        /// </summary>
        private int pitch, first;
        private RectInt[] rects;
        /// <summary>
        /// One byte per sheet pixel, row 0 at the top of the sheet, indexed y * sheetWidth + x.
        /// </summary>
        private byte[] coverage;
        private int sheetWidth, sheetHeight;

        public static BitmapFont Load(string name)
        {
            if (cache.TryGetValue(name, out var f)) return f;
            f = Read(name);
            cache[name] = f;
            return f;
        }

        private static BitmapFont Read(string name)
        {
            // Defaults stand when the def file omits a key or the files are missing: 12px height,
            // 1px pitch, glyphs starting at code 32.
            var font = new BitmapFont { Height = 12, pitch = 1, first = 32, rects = new RectInt[0], coverage = new byte[0] };
            var def = Path.Combine(GameFiles.Fonts, name + ".def");
            var bmp = Path.Combine(GameFiles.Fonts, name + ".bmp");
            if (!File.Exists(def) || !File.Exists(bmp))
            {
                Debug.LogWarning("BitmapFont: " + name + " not found in " + GameFiles.Fonts);
                return font;
            }
            foreach (var line in File.ReadAllLines(def))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' are skipped and unknown keys are ignored; a non-numeric value
                // makes int.Parse throw out of Load before anything is cached.
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                if (key == "Height") font.Height = int.Parse(val, CultureInfo.InvariantCulture);
                else if (key == "Pitch") font.pitch = int.Parse(val, CultureInfo.InvariantCulture);
                else if (key == "StartCharacter") font.first = int.Parse(val, CultureInfo.InvariantCulture);
                else if (key == "RectChars")
                {
                    // Commas and spaces both separate numbers, and empty entries are dropped, so
                    // "1, 2" gives two parts.
                    var parts = val.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Integer division drops an incomplete trailing group: 10 numbers give 2
                    // glyphs.
                    font.rects = new RectInt[parts.Length / 4];
                    for (int i = 0; i < font.rects.Length; i++)
                    {
                        int left = int.Parse(parts[i * 4], CultureInfo.InvariantCulture);
                        int top = int.Parse(parts[i * 4 + 1], CultureInfo.InvariantCulture);
                        int right = int.Parse(parts[i * 4 + 2], CultureInfo.InvariantCulture);
                        int bottom = int.Parse(parts[i * 4 + 3], CultureInfo.InvariantCulture);
                        // Width is right minus left, so left 3 and right 9 give a 6px glyph
                        // covering columns 3 to 8.
                        font.rects[i] = new RectInt(left, top, right - left, bottom - top);
                    }
                }
            }
            var tex = OriginalArt.DecodeBmp(File.ReadAllBytes(bmp));
            // A sheet that cannot be decoded leaves the font without glyphs, as a missing one does.
            if (tex == null) { font.rects = new RectInt[0]; return font; }
            font.sheetWidth = tex.width;
            font.sheetHeight = tex.height;
            var px = tex.GetPixels32();
            // Only the coverage array is kept once the pixels are copied out.
            UnityEngine.Object.Destroy(tex);
            font.coverage = new byte[px.Length];
            for (int y = 0; y < font.sheetHeight; y++)
                for (int x = 0; x < font.sheetWidth; x++)
                {
                    // Unity returns pixel rows bottom-up, so source row sheetHeight-1-y is stored
                    // as row y, matching the top-based glyph rects.
                    var c = px[(font.sheetHeight - 1 - y) * font.sheetWidth + x];
                    int lum = (c.r + c.g + c.b) / 3;
                    // Inverted channel average: black gives 255, white gives 0, grey 128 gives
                    // 127.
                    font.coverage[y * font.sheetWidth + x] = (byte)(255 - lum);
                }
            return font;
        }

        private int GlyphWidth(char c)
        {
            int i = c - first;
            // Characters below first or past the table have width 0.
            return i < 0 || i >= rects.Length ? 0 : rects[i].width;
        }

        public int Measure(string text)
        {
            int w = 0;
            // Each character adds its width plus pitch, so the total includes one trailing pitch:
            // widths 5 and 6 with pitch 1 measure 13. An empty string measures 0.
            foreach (char c in text) w += GlyphWidth(c) + pitch;
            return w;
        }

        /// Hard newlines, plus space wrapping at maxWidth when >0 (a word is
        /// never split — like the game's own W=-1 text).
        public List<string> Wrap(string text, int maxWidth)
        {
            var lines = new List<string>();
            // CRLF is normalized first so no paragraph keeps a trailing '\r'.
            foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string current = "";
                // Splitting on single spaces keeps empty words for runs of spaces, so each extra
                // space survives in the line.
                foreach (var word in paragraph.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    // A line breaks only when it already holds a word, so one word wider than
                    // maxWidth sits alone on an overlong line; maxWidth 0 disables wrapping.
                    if (maxWidth > 0 && Measure(candidate) > maxWidth && current.Length > 0)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else current = candidate;
                }
                // Every paragraph adds at least one line, even an empty one, so blank lines keep
                // their vertical space.
                lines.Add(current);
            }
            return lines;
        }

        /// Render to an Image-ready texture (coverage split into alpha).
        public Texture2D Render(string text, int width, int height, Align align, bool wrap, bool middle)
        {
            // A new Color32 array is all zeros, so pixels no glyph touches stay transparent.
            var pixels = new Color32[width * height];   // transparent
            // Null renders as empty text, and wrapping uses the full texture width.
            var lines = Wrap(text ?? "", wrap ? width : 0);
            // The block is lines * LineStep - 1 tall, with no gap after the last line. Height 40
            // with two 12px lines gives (40 - 26 + 1) / 2 = 7; text taller than the box is clamped
            // to the top.
            int blockTop = middle ? Mathf.Max(0, (height - lines.Count * LineStep + 1) / 2) : 0;
            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                // Measure's trailing pitch is included; a line wider than the box gets a negative
                // x and is clipped pixel by pixel below.
                int x = align == Align.Center ? (width - Measure(line)) / 2
                      : align == Align.Right ? width - Measure(line) : 0;
                int yTop = blockTop + li * LineStep;
                foreach (char c in line)
                {
                    int idx = c - first;
                    // A character outside the glyph table advances by the pitch alone, as Measure
                    // counts it.
                    if (idx < 0 || idx >= rects.Length) { x += pitch; continue; }
                    var r = rects[idx];
                    for (int gy = 0; gy < r.height; gy++)
                    {
                        int dy = yTop + gy;
                        // Glyph rows and columns outside the texture are skipped, clipping rather
                        // than failing.
                        if (dy < 0 || dy >= height) continue;
                        for (int gx = 0; gx < r.width; gx++)
                        {
                            int dx = x + gx;
                            if (dx < 0 || dx >= width) continue;
                            // Sheet lookup uses the top-down coverage rows, while the write below
                            // flips dy back into the bottom-up row order of texture pixels.
                            byte cov = coverage[(r.y + gy) * sheetWidth + r.x + gx];
                            if (cov > 0)
                                pixels[(height - 1 - dy) * width + dx] = new Color32(0, 0, 0, cov);
                        }
                    }
                    // Same advance as Measure, so alignment and drawing agree.
                    x += GlyphWidth(c) + pitch;
                }
            }
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Point filtering and clamping keep glyph edges crisp and stop border pixels bleeding.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture non-readable, freeing its CPU-side
            // pixel copy.
            tex.Apply(false, true);
            return tex;
        }
    }
}
