// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: rectangles of the user interface, canvases and UI components.
// Nothing is laid out or drawn; a rectangle is placed from its anchors when they are set.

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), offset, size = new Vector2(100f, 100f), pivotPoint = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => min; set { min = value; Place(); } }
        public Vector2 anchorMax { get => max; set { max = value; Place(); } }
        public Vector2 anchoredPosition { get => offset; set { offset = value; Place(); } }
        public Vector2 sizeDelta { get => size; set { size = value; Place(); } }
        public Vector2 pivot { get => pivotPoint; set { pivotPoint = value; Place(); } }

        // The rectangle around the pivot, in this transform's space.
        public Rect rect
        {
            get
            {
                Rect outer = Outer();
                float width = size.x + (max.x - min.x) * outer.width, height = size.y + (max.y - min.y) * outer.height;
                return new Rect(-pivotPoint.x * width, -pivotPoint.y * height, width, height);
            }
        }

        // The parent's rectangle; a canvas, or a rectangle with no rectangle above it, spans the screen.
        private Rect Outer() =>
            parent is RectTransform outer && !gameObject.GetComponent<Canvas>() ? outer.rect : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);

        // The pivot sits at the anchors' point (between anchorMin and anchorMax as the pivot divides
        // the rectangle) moved by anchoredPosition.
        private void Place()
        {
            Rect outer = Outer();
            float x = outer.x + outer.width * (min.x + (max.x - min.x) * pivotPoint.x);
            float y = outer.y + outer.height * (min.y + (max.y - min.y) * pivotPoint.y);
            localPosition = new Vector3(x + offset.x, y + offset.y, localPosition.z);
        }

        // Bottom left, top left, top right, bottom right, in the world.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect area = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(area.x, area.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(area.x, area.y + area.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(area.x + area.width, area.y + area.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(area.x + area.width, area.y, 0f));
        }
    }

    public sealed class RectTransformUtility
    {
        // Without a camera the world is the screen, in pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 screen = cam ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
            return new Vector2(screen.x, screen.y);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        // Nothing is laid out, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform content { get; set; }
        public bool vertical { get; set; } = true;
        public float verticalNormalizedPosition { get; set; }
    }
}
