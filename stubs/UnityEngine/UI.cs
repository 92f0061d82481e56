// Stand-in for Unity's UI, TextMeshPro, event system and Sprite Shape packages: the controls keep
// their values and raise onValueChanged when a value changes; a Button's onClick runs only when it is
// interactable. There is no renderer: each control describes itself for the `screen` command.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private protected List<Delegate> calls = new();

        /// <summary>A copy whose listeners are mapped, for Instantiate.</summary>
        internal UnityEventBase Remapped(Func<Delegate, Delegate> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.calls = calls.Select(map).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToList()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToList()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Carries no data in this stub, unlike Unity's PointerEventData, which holds the pointer's
    /// position, button and press state.
    /// </summary>
    public class PointerEventData
    {
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;

        internal override string Describe() =>
            $"image {(sprite ? sprite.name != "" ? sprite.name : Player.Size(sprite.rect.size) : "none")} {color} size {Player.Size(rectTransform.sizeDelta)}" +
            (rectTransform.localScale.x != 1 ? FormattableString.Invariant($" scale {rectTransform.localScale.x:0.###}") : "") + (enabled ? "" : " disabled");
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new();

        public class ButtonClickedEvent : UnityEvent
        {
        }

        internal override string Describe() => interactable ? "button" : "button (not interactable)";
    }

    public class Slider : Selectable
    {
        private float current;
        /// <summary>
        /// These are plain fields here, so changing minValue or maxValue does not re-clamp the
        /// current value and raises no event. Unity's Slider setters for them reapply the value
        /// through its clamp.
        /// </summary>
        public float minValue, maxValue = 1;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new();

        public class SliderEvent : UnityEvent<float>
        {
        }

        public float value
        {
            get => current;
            set
            {
                var next = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) next = Mathf.Round(next);
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }

        internal override string Describe() => FormattableString.Invariant($"slider {current:0.##}");
    }

    public class Toggle : Selectable
    {
        private bool on;
        public ToggleEvent onValueChanged = new();

        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        internal override string Describe() => on ? "toggle on" : "toggle off";
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content;

        internal override string Describe() => FormattableString.Invariant($"scroll {content.anchoredPosition.y:0.#}");
    }

    /// <summary>
    /// Only stores the spacing and never positions any child, unlike Unity's layout group, which
    /// arranges its children.
    /// </summary>
    public class VerticalLayoutGroup : Behaviour
    {
        public float spacing;
    }

    /// <summary>
    /// Keeps the cell size only for Describe, and lays out no children, unlike Unity's
    /// GridLayoutGroup.
    /// </summary>
    public class GridLayoutGroup : Behaviour
    {
        public Vector2 spacing, cellSize;

        internal override string Describe() => "grid cell " + Player.Size(cellSize);
    }

    public class CanvasScaler : Behaviour
    {
        public Vector2 referenceResolution;

        internal override string Describe() => "reference " + Player.Size(referenceResolution);
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft;
            this.topRight = topRight;
            this.bottomLeft = bottomLeft;
            this.bottomRight = bottomRight;
        }
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 24;
        public bool enableVertexGradient;
        public VertexGradient colorGradient = new(Color.white, Color.white, Color.white, Color.white);

        internal override string Describe() =>
            FormattableString.Invariant($"text \"{text.Replace("\n", "\\n")}\" {color} size {fontSize:0.##}") +
            (enableVertexGradient || colorGradient.topLeft.ToString() != "#FFFFFFFF"
                ? $" gradient {(enableVertexGradient ? "on" : "off")} {colorGradient.topLeft} {colorGradient.topRight} {colorGradient.bottomLeft} {colorGradient.bottomRight}"
                : "");
    }

    public class TMP_InputField : Selectable
    {
        private string current = "";
        public OnChangeEvent onValueChanged = new();

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public string text
        {
            get => current;
            set
            {
                if (current == value) return;
                current = value ?? "";
                onValueChanged.Invoke(current);
            }
        }

        internal override string Describe() => $"input \"{current}\"";
    }

    public class TMP_Dropdown : Selectable
    {
        private int current;
        public List<OptionData> options = new();
        public DropdownEvent onValueChanged = new();

        public class OptionData
        {
            public string text;

            public OptionData(string text) => this.text = text;
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        public int value
        {
            get => current;
            set
            {
                var next = Math.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }

        internal override string Describe() => $"dropdown {current} \"{options.ElementAtOrDefault(current)?.text}\"";
    }
}

namespace UnityEngine.U2D
{
    public class Spline
    {
        private readonly List<(Vector3 position, float height)> points = new();

        public void Clear() => points.Clear();
        public int GetPointCount() => points.Count;
        public void InsertPointAt(int index, Vector3 point) => points.Insert(index, (point, 1));
        public void SetPosition(int index, Vector3 point) => points[index] = (point, points[index].height);
        public void SetHeight(int index, float height) => points[index] = (points[index].position, height);
        public Vector3 GetPosition(int index) => points[index].position;
    }

    public class SpriteShapeController : Behaviour
    {
        public Spline spline { get; } = new();

        /// <summary>There is no renderer: the spline is the whole shape.</summary>
        public void BakeMesh()
        {
        }

        internal override string Describe() =>
            FormattableString.Invariant($"shape {spline.GetPointCount()} points, top {Enumerable.Range(0, spline.GetPointCount()).Select(i => spline.GetPosition(i).y).DefaultIfEmpty().Max():0.#}");
    }
}
