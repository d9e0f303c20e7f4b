// Stand-in for TextMesh Pro's UI text (TMPro): holds what it is given and draws nothing; only the members this
// project calls.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only Normal and Bold exist here, while TextMesh Pro's FontStyles also has Italic, Underline
    /// and other flags.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft, Left, Center, MidlineLeft, MidlineRight }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public enum TextWrappingModes { NoWrap, Normal }

    public abstract class TMP_Text : Graphic
    {
        string textValue = "";

        public string text { get => textValue; set => textValue = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        internal override string Describe() => $"text \"{text}\" size {fontSize}";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
