// Stand-in for the Unity engine: UnityEvent and the UI components (Image, ScrollRect, GridLayoutGroup, ContentSizeFitter).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>An Instantiate copy gets a fresh event: listeners added at run time stay with the original, as in Unity.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => listeners.RemoveAll(l => l.Equals(call));

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class ScrollRect : MonoBehaviour
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private float vertical = 1;

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        /// <summary>1 is the top, 0 the bottom; setting a new value raises onValueChanged with (0, value).</summary>
        public float verticalNormalizedPosition
        {
            // Here the position is only a stored float, unrelated to content or viewport; Unity's
            // ScrollRect derives it from their bounds and moves the content when it is set.
            get => vertical;
            set
            {
                if (vertical != value)
                {
                    vertical = value;
                    onValueChanged.Invoke(new Vector2(0, value));
                }
            }
        }
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);

        public Vector2 spacing { get; set; }

        public RectOffset padding { get; set; } = new RectOffset();
    }

    /// <summary>
    /// Does nothing in this stub, while Unity's ContentSizeFitter resizes its RectTransform to the
    /// preferred size of its content.
    /// </summary>
    public class ContentSizeFitter : MonoBehaviour
    {
    }
}
