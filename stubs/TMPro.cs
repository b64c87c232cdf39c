// Stand-in for TextMeshPro (TMPro): text components that hold their values; nothing is drawn.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        Bottom = 1026
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool richText = true, enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public float characterSpacing, lineSpacing, outlineWidth;
        public Color32 outlineColor;

        // Nothing is drawn, so there is no mesh to rebuild.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        // Estimate: each character half the font size wide (plus characterSpacing, in em/100), each
        // line 1.2 font sizes tall (plus lineSpacing); words wrap at width when wrapping is on.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Every run of the form <...> is removed here, while TextMeshPro removes only tags it
            // recognizes and shows any other angle-bracket text as characters.
            string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            if (plain.Length == 0) return Vector2.zero;
            float cw = fontSize * (0.5f + characterSpacing / 100f);
            float maxW = 0f;
            int lines = 0;
            foreach (string para in plain.Split('\n'))
            {
                lines++;
                float w = -1f;
                foreach (string word in para.Split(' '))
                {
                    float ww = word.Length * cw;
                    // In this stub a word wider than the width is never split: it only starts a
                    // new line and can make maxW exceed the width. TextMeshPro instead breaks such
                    // a word across lines.
                    if (w >= 0f && enableWordWrapping && width > 0f && w + cw + ww > width)
                    {
                        maxW = Mathf.Max(maxW, w);
                        lines++;
                        w = ww;
                    }
                    else w = w < 0f ? ww : w + cw + ww;
                }
                maxW = Mathf.Max(maxW, w);
            }
            return new Vector2(maxW, lines * fontSize * (1.2f + lineSpacing / 100f));
        }

        // Stand-in only (not TextMeshPro API): the texts on screen, for the example host to print.
        // Every enabled text on an active object whose CanvasGroups are not faded out, in
        // hierarchy order.
        public static List<string> VisibleTexts()
        {
            var shown = new List<TMP_Text>();
            var roots = new List<Transform>();
            foreach (TMP_Text t in Object.FindObjectsOfType<TMP_Text>(false))
            {
                if (!t.enabled || !t.gameObject.activeInHierarchy || Faded(t.transform)) continue;
                shown.Add(t);
                if (!roots.Contains(t.transform.root)) roots.Add(t.transform.root);
            }
            shown.Sort((a, b) => Compare(Path(a.transform, roots), Path(b.transform, roots)));
            return shown.ConvertAll(t => t.text);
        }

        static bool Faded(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && g.alpha <= 0f) return true;
            }
            return false;
        }

        static List<int> Path(Transform t, List<Transform> roots)
        {
            var p = new List<int>();
            for (; t.parent != null; t = t.parent) p.Insert(0, t.GetSiblingIndex());
            p.Insert(0, roots.IndexOf(t));
            return p;
        }

        static int Compare(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
        public bool readOnly;
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = true;
    }
}
