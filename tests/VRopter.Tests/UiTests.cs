using System;
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VRopter.Menus;
using VRopter.UI;
using Xunit;

namespace VRopter.Tests
{
    // Each test boots a clean engine over a temporary game folder that it fills itself.
    public sealed class UiTests : IDisposable
    {
        readonly GameFolder game = new GameFolder();

        public UiTests() => Engine.Boot();

        public void Dispose() => game.Dispose();

        // An 8-bit BMP stored bottom-up as the game's files are; index(x, y) counts y down from the top.
        internal static void WriteBmp(string path, int w, int h, Func<int, int, byte> index, params Color32[] palette)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int stride = (w + 3) & ~3, offset = 14 + 40 + 1024;
            using var o = new BinaryWriter(File.Create(path));
            o.Write("BM"u8);
            foreach (int v in new[] { offset + stride * h, 0, offset, 40, w, h }) o.Write(v);
            o.Write((short)1); o.Write((short)8);
            foreach (int v in new[] { 0, stride * h, 0, 0, 256, 0 }) o.Write(v);
            for (int i = 0; i < 256; i++)
            {
                Color32 c = i < palette.Length ? palette[i] : default;
                o.Write(new[] { c.b, c.g, c.r, (byte)0 });
            }
            for (int y = h - 1; y >= 0; y--)
                for (int x = 0; x < stride; x++) o.Write(x < w ? index(x, y) : (byte)0);
        }

        static readonly Color32 Red = new Color32(255, 0, 0, 255);

        static RectTransform MenuCanvas()
        {
            var go = new GameObject("Menu", typeof(RectTransform));
            go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1;
            go.AddComponent<GraphicRaycaster>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            return (RectTransform)go.transform;
        }

        [Fact]
        public void ArtPageCutsATopLeftSpriteWithIndex254Clear()
        {
            // 4x3: the top row is clear at x 0, everything else red.
            WriteBmp(Path.Combine(GameFiles.Bmp, "testpage.bmp"), 4, 3, (x, y) => (byte)(x == 0 && y == 0 ? 254 : 1),
                default, Red);
            ArtPage page = OriginalArt.Load("TestPage");
            Assert.Equal((4, 3), (page.width, page.height));
            Sprite top = page.Sprite(0, 0, 2, 1);
            Assert.Equal(new Rect(0, 2, 2, 1), top.rect);
            Assert.Equal(0, top.texture.GetPixel(0, 2).a);
            Assert.Equal((Color)Red, top.texture.GetPixel(0, 0));
            Assert.Same(top, page.Sprite(0, 0, 2, 1));
            // A missing page is a clear 1x1 placeholder.
            Assert.Equal(1, OriginalArt.Load("absent").width);
        }

        [Fact]
        public void BitmapFontMeasuresAndWrapsALine()
        {
            // Glyphs from 'A': A is 3 wide (x 0..3), B is 4 wide (x 3..7), 5 high, 1 px between glyphs.
            Directory.CreateDirectory(GameFiles.Fonts);
            File.WriteAllText(Path.Combine(GameFiles.Fonts, "tiny.def"),
                "Height=5\nPitch=1\nStartCharacter=65\nRectChars=0,0,3,5, 3,0,7,5\n");
            WriteBmp(Path.Combine(GameFiles.Fonts, "tiny.bmp"), 7, 5, (x, y) => (byte)(y == 2 ? 0 : 1),
                new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255));
            BitmapFont font = BitmapFont.Load("tiny");
            Assert.Equal(9, font.Measure("AB"));
            // The space has no glyph, so it only advances by the pitch: "AB AB" measures 19.
            Assert.Equal(new[] { "AB AB", "AB" }, font.Wrap("AB AB AB", 20));
            Assert.Equal(new[] { "AB", "AB", "AB" }, font.Wrap("AB AB AB", 18));
            Assert.Equal(new[] { "AB AB AB", "" }, font.Wrap("AB AB AB\n", 0));

            BitmapText text = BitmapText.Create(MenuCanvas(), "tiny", 10, 10, 40, 6);
            text.Text = "AB";
            Assert.True(text.GetComponent<Image>().enabled);
            Assert.Contains(Engine.Screen(), l => l.Contains("image") && l.Contains("(Text) at 10,1064 40x6"));

            // A sheet the reader cannot decode leaves the font without glyphs.
            File.Copy(Path.Combine(GameFiles.Fonts, "tiny.def"), Path.Combine(GameFiles.Fonts, "blank.def"));
            File.WriteAllText(Path.Combine(GameFiles.Fonts, "blank.bmp"), "not a bitmap");
            BitmapText.Create(MenuCanvas(), "blank", 10, 10, 40, 6).Text = "AB";
            Assert.Equal(2, BitmapFont.Load("blank").Measure("AB"));
        }

        [Fact]
        public void MenuButtonFiresOnAReleaseInsideOnly()
        {
            // Three 100x28 frames side by side, on a page taller than a frame.
            WriteBmp(Path.Combine(GameFiles.Bmp, "button.bmp"), 300, 32, (x, y) => 1, default, Red);
            int fired = 0;
            var button = new MenuButton(MenuCanvas(), OriginalArt.Load("button"), 100, 28, 10, 10, "Play", () => fired++);
            // Page (10,10) is screen (10,1042)..(110,1070), the screen counting y up.
            Engine.MouseMove(60, 1056);
            Engine.Frames(1);
            Assert.Equal("button 100,0 100x28", button.face.sprite.name);
            Engine.MouseButton(0, true);
            Engine.Frames(1);
            Assert.Equal("button 200,0 100x28", button.face.sprite.name);
            Engine.MouseButton(0, false);
            Engine.Frames(1);
            Assert.Equal(1, fired);

            Engine.MouseButton(0, true);
            Engine.Frames(1);
            Engine.MouseMove(300, 500);
            Engine.MouseButton(0, false);
            Engine.Frames(1);
            Assert.Equal(1, fired);
            Assert.Equal("button 0,0 100x28", button.face.sprite.name);

            var screen = Engine.Screen();
            Assert.Contains(screen, l => l.Contains("image \"button 0,0 100x28\" 100x28 (Play) at 10,1042 100x28"));
            Assert.Contains(screen, l => l.Contains("text \"Play\" size 14 (Play label) at 10,1042 100x28"));
        }

        [Fact]
        public void CreditsScrollTheStringTableAndCloseOnAKey()
        {
            // Byte 178 marks a heading; the file is one byte a character.
            File.WriteAllText(Path.Combine(GameFiles.Root, GameStrings.FileName),
                "600\t\u00b2Crew\\n\n601\t Ann\\n\\n Bob\\n\n# not a string\n", Encoding.Latin1);
            bool closed = false;
            CreditsOverlay overlay = CreditsOverlay.Open(MenuCanvas(), () => closed = true);
            // The first line starts at the clip's bottom edge (board y 402), so nothing shows yet; the
            // column climbs 2 px a tick at 30 ticks a second.
            Assert.Empty(overlay.GetComponentsInChildren<TextMeshProUGUI>());
            Engine.Frames(30);
            TextMeshProUGUI[] lines = overlay.GetComponentsInChildren<TextMeshProUGUI>();
            Assert.Equal(new[] { "Crew", "Ann", "Bob" }, lines.Select(t => t.text));
            Assert.Equal((Color)new Color32(42, 16, 14, 255), lines[0].color);
            Assert.Equal((Color)new Color32(80, 22, 24, 255), lines[1].color);
            // Board y 342 is 292 into the column, which starts at y 50.
            Assert.Equal(-292f, lines[0].rectTransform.anchoredPosition.y);
            Assert.Contains(Engine.Screen(), l => l.Contains("text \"Crew\" size 22 (Line)"));

            Engine.PressKey(Key.Space);
            Engine.Frames(1);
            Assert.True(closed);
            Assert.True(overlay == null);
        }

        [Fact]
        public void MoviesShowNothingForAMissingFileAndFramesForASmk()
        {
            RectTransform canvas = MenuCanvas();
            RawImage screen = Movies.Screen("Movie", canvas, 0, 0, 8, 8);
            using (IMovie missing = Movies.Open("none.smk", false))
            {
                Movies.Show(screen, missing);
                Assert.True(missing.Finished);
                Assert.Null(missing.Frame);
                Assert.False(screen.enabled);
            }

            // Two 8x8 frames of solid colour 2 (blue), 50 ms each, no audio.
            SmkWriter.BlueMovie(Path.Combine(GameFiles.Smk, "blue.smk"), 50);
            using IMovie movie = Movies.Open("blue.smk", false);
            movie.Tick(0.05f);
            Movies.Show(screen, movie);
            Assert.True(screen.enabled);
            Assert.Same(movie.Frame, screen.texture);
            Assert.All(((Texture2D)movie.Frame).GetPixels32(), c => Assert.Equal(new Color32(0, 0, 65, 255), c));
            Assert.False(movie.Finished);
            movie.Tick(0.06f);
            Assert.True(movie.Finished);
            Assert.Contains(Engine.Screen(), l => l.Contains("raw image") && l.Contains("8x8 (Movie) at 0,1072 8x8"));
        }
    }
}
