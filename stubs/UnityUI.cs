// Stand-in for Unity's UI (UnityEngine.UI), TextMeshPro (TMPro) and I2 Localization (I2.Loc):
// only the members that the plug-in and the game stand-in call. Nothing is drawn; text is measured
// by a plain estimate of half the font size a character.
using System;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }

        public Mode mode;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent
        {
            private Action _calls;
            public void AddListener(Action call) => _calls += call;
            public void Invoke() => _calls?.Invoke();
        }

        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>A pointer click, as the event system delivers it: only to an active, interactable button.</summary>
        public void Click()
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Center, BottomRight }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        /// <summary>
        /// This stub's asset is fixed, whereas TMP_Settings reads the default font asset from the
        /// project's TMP Settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        private string _text = "";

        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public Material fontSharedMaterial { get; set; }
        public Bounds textBounds { get; private set; }

        /// <summary>
        /// The stub measures only one line: the height is capped at fontSize however narrow the
        /// width, whereas TextMeshPro grows the preferred height when text wraps. Its width also
        /// ignores glyph shapes and rich-text tags.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
            => new Vector2(Math.Min(width, text.Length * fontSize * 0.5f), Math.Min(height, fontSize));

        public void ForceMeshUpdate()
            => textBounds = new Bounds { size = new Vector3(_text.Length * fontSize * 0.5f, _text.Length > 0 ? fontSize * 0.7f : 0f, 0f) };
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace I2.Loc
{
    /// <summary>Localizes the text on its object from its term while enabled.</summary>
    public class Localize : UnityEngine.Behaviour
    {
        public string Term { get; private set; }

        public void SetTerm(string term)
        {
            Term = term;
            if (enabled) GetComponent<TMPro.TMP_Text>().text = LocalizationManager.GetTranslation(term);
        }
    }

    public static class LocalizationManager
    {
        /// <summary>English texts by term; a term without one shows the term itself, as I2 does.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> English =
            new System.Collections.Generic.Dictionary<string, string>();

        public static string GetTranslation(string term) => English.TryGetValue(term, out var text) ? text : term;
    }
}
