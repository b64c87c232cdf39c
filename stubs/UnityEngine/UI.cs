// Stand-in for Unity's UI (uGUI): RectTransform, Canvas, CanvasGroup and the UnityEngine.UI
// components the mod uses. They hold their values; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Value holders for uGUI layout and canvas types: RectTransform works out its offsets and rect
    /// from anchors, pivot and size, and the root's size is the fixed screen size.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable fields here, unlike Unity, where Screen.width and
        /// Screen.height are read-only and come from the display.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        // Size = sizeDelta plus the anchors' share of the parent's size (the screen at the root).
        public Rect rect
        {
            get
            {
                Rect pr = parent is RectTransform prt ? prt.rect : new Rect(0f, 0f, Screen.width, Screen.height);
                Vector2 p = new Vector2(pr.width, pr.height);
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * p.x;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * p.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // The outermost Canvas among this one and its ancestors.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}

namespace UnityEngine.UI
{
    public class Selectable : Behaviour
    {
        public static Selectable Selected { get; private set; }   // stand-in only: the focused control
        public void Select() => Selected = this;
    }

    public class Scrollbar : Selectable { public float value; }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}
