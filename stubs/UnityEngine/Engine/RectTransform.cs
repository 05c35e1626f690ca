// Stand-in for Unity's RectTransform (the engine is not available here). The canvas is a
// screen-space-overlay canvas the size of the screen at scale 1: a RectTransform without a
// RectTransform parent covers the screen, so world positions of UI objects are screen pixels
// from the bottom left. Children are laid out from anchors, pivot, sizeDelta and anchoredPosition.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        bool IsRoot => !(parentTransform is RectTransform);
        Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                return new Vector2(p.xMin + Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x) * p.width,
                    p.yMin + Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y) * p.height);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRoot)
                    return new Vector3(pivot.x * Screen.width, pivot.y * Screen.height, localPos.z);
                var r = AnchorReference + anchoredPosition;
                return new Vector3(r.x, r.y, localPos.z);
            }
            set
            {
                localPos = value;
                if (!IsRoot)
                    anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRoot)
                    size = new Vector2(Screen.width, Screen.height);
                else
                {
                    var p = ParentRect;
                    size = new Vector2((anchorMax.x - anchorMin.x) * p.width + sizeDelta.x, (anchorMax.y - anchorMin.y) * p.height + sizeDelta.y);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++)
                corners[i] = TransformPoint(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var p = ParentRect;
            var s = sizeDelta;
            s[i] = size - (anchorMax[i] - anchorMin[i]) * (i == 0 ? p.width : p.height);
            sizeDelta = s;
        }

    }
}
