// Stand-in for Unity's Transform and RectTransform (hierarchy, sibling order, and real 2D layout without rotation:
// a RectTransform with no RectTransform parent lays out in the screen, where world units are screen pixels)
// and RectTransformUtility.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;

        // The transform whose local space holds this one's localPosition (null: the world).
        internal virtual Transform Space => _parent;

        internal virtual Vector3 LocalPos
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Transform parent => _parent;

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 localScale { get; set; } = Vector3.one;

        // Not kept: rotation plays no part in layout here.
        public Quaternion localRotation
        {
            set { }
        }

        public Vector3 position
        {
            get => Space == null ? LocalPos : Space.ToWorld(LocalPos);
            set => LocalPos = Space == null ? value : Space.FromWorld(value);
        }

        public Vector3 lossyScale => Space == null ? localScale : Vector3.Scale(Space.lossyScale, localScale);

        // A point in this transform's own space, in world space.
        internal Vector3 ToWorld(Vector3 p)
        {
            var q = LocalPos + Vector3.Scale(localScale, p);
            return Space == null ? q : Space.ToWorld(q);
        }

        internal Vector3 FromWorld(Vector3 w)
        {
            var q = Space == null ? w : Space.FromWorld(w);
            return Div(q - LocalPos, localScale);
        }

        internal static Vector3 Div(Vector3 a, Vector3 b)
            => new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, null) || p._dead)
                p = null;
            if (ReferenceEquals(p, _parent) || (p != null && p.IsChildOf(this)))
                return;
            var go = gameObject;
            bool was = go.activeInHierarchy;
            var pos = position;
            var scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                localScale = Div(scale, Space != null ? Space.lossyScale : Vector3.one);
                position = pos;
            }
            go.Follow(was);
        }

        // A direct child by name.
        public Transform Find(string n)
        {
            foreach (var c in _children)
                if (c._owner.name == n)
                    return c;
            return null;
        }

        // True for the transform itself too.
        public bool IsChildOf(Transform p)
        {
            if (ReferenceEquals(p, null))
                return false;
            for (var t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, p))
                    return true;
            return false;
        }

        // Only children (never roots) are asked or moved here.
        public int GetSiblingIndex() => _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Over a snapshot of the children, so the loop may move them.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        internal virtual void CopyLayout(Transform from)
        {
            _localPosition = from._localPosition;
            localScale = from.localScale;
        }
    }

    public class RectTransform : Transform
    {
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The lower left corner's offset from the lower left anchor.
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

        // The upper right corner's offset from the upper right anchor.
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

        // The rectangle in this transform's own space (its pivot at the origin).
        public Rect rect
        {
            get
            {
                Box(out var aMin, out var aMax);
                var size = aMax - aMin + (Fills ? Vector2.zero : sizeDelta);
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        internal override Transform Space => _parent as RectTransform;

        // A root Canvas covers the screen, whatever its own values.
        private bool Fills => !(_parent is RectTransform) && _owner.GetComponent<Canvas>() != null;

        private void Box(out Vector2 aMin, out Vector2 aMax)
        {
            var pr = _parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);
            bool fills = Fills;
            aMin = pr.min + Vector2.Scale(pr.size, fills ? Vector2.zero : anchorMin);
            aMax = pr.min + Vector2.Scale(pr.size, fills ? Vector2.one : anchorMax);
        }

        internal override Vector3 LocalPos
        {
            get
            {
                Box(out var aMin, out var aMax);
                var at = aMin + Vector2.Scale(aMax - aMin, pivot) + (Fills ? Vector2.zero : anchoredPosition);
                return new Vector3(at.x, at.y, _z);
            }
            set
            {
                Box(out var aMin, out var aMax);
                anchoredPosition = (Vector2)value - (aMin + Vector2.Scale(aMax - aMin, pivot));
                _z = value.z;
            }
        }

        // 0 bottom left, 1 top left, 2 top right, 3 bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = ToWorld(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = ToWorld(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = ToWorld(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = ToWorld(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyLayout(Transform from)
        {
            base.CopyLayout(from);
            var r = (RectTransform)from;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            anchoredPosition = r.anchoredPosition;
            sizeDelta = r.sizeDelta;
            _z = r._z;
        }
    }

    public static class RectTransformUtility
    {
        // Screen space is world space here (no cameras).
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            return screenPoint.x >= Mathf.Min(c[0].x, c[2].x) && screenPoint.x <= Mathf.Max(c[0].x, c[2].x)
                && screenPoint.y >= Mathf.Min(c[0].y, c[2].y) && screenPoint.y <= Mathf.Max(c[0].y, c[2].y);
        }
    }
}
