// Stand-in for the engine: Transform (parent, children, local and world placement) and RectTransform.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each transform keeps a parent link and a child list. World position and rotation are
    /// composed up the parent chain, and reparenting refuses cycles and can keep the world
    /// placement. RectTransform adds anchors, pivot and size.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [EngineState] internal Transform parent_;
        [EngineState] internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        internal override Component CloneComponent()
        {
            var t = (Transform)base.CloneComponent();
            t.parent_ = null;
            t.children = new List<Transform>();
            return t;
        }

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parent_) return;
            for (var a = p; a != null; a = a.parent_) if (a == this) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Detach();
            parent_ = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            GameObject.Wake(gameObject);
        }

        internal void Detach()
        {
            parent_?.children.Remove(this);
            parent_ = null;
        }

        public void SetAsFirstSibling()
        {
            if (parent_ == null) return;
            parent_.children.Remove(this);
            parent_.children.Insert(0, this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in at.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public Vector3 position
        {
            // There is no scale in this stub, so world position ignores it; Unity's Transform also
            // applies each parent's scale.
            get => parent_ == null ? localPosition : parent_.position + parent_.rotation * localPosition;
            set => localPosition = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * (value - parent_.position);
        }

        public Quaternion rotation
        {
            get => parent_ == null ? localRotation : parent_.rotation * localRotation;
            set => localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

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

        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
