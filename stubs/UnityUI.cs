/*
 * Stand-in for Unity's UI (UnityEngine and UnityEngine.UI): a screen-space overlay Canvas and the
 * graphics the add-on creates. They hold their state and draw nothing; in an overlay canvas a
 * transform's world position is its screen position in pixels.
 */
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>Setting scaleFactor lays the canvas over the current screen, as the engine does each frame.</summary>
    public sealed class Canvas : Behaviour
    {
        float scale = 1f;

        public float scaleFactor
        {
            get => scale;
            set
            {
                scale = value;
                RectTransform rect = (RectTransform)transform;
                rect.localScale = Vector3.one * value;
                rect.sizeDelta = new Vector2(Screen.width, Screen.height) / value;
                rect.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            }
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public sealed class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
