// Stand-in for TextMesh Pro (TMPro). Plain holders that keep what they are given; TMP_InputField fires
// onValueChanged when its text is set through its own text property, as typing does.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Holders for the TextMesh Pro types in use; text is only stored, so nothing is measured or
    /// laid out, while the real TMP_Text rebuilds its mesh and sizes from it.
    /// </summary>
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516 }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        public OnChangeEvent onValueChanged { get; set; } = new();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public string text
        {
            get => value;
            set
            {
                var before = this.value;
                SetTextWithoutNotify(value);
                if (this.value != before) onValueChanged.Invoke(this.value);
            }
        }
        public void SetTextWithoutNotify(string input)
        {
            input ??= "";
            value = characterLimit > 0 && input.Length > characterLimit ? input[..characterLimit] : input;
            if (textComponent) textComponent.text = value;
        }
        internal override void Cloned() => onValueChanged = new();
    }
}
