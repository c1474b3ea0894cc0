// Stand-in for the game engine's UI (Unity's UnityEngine.Events, UnityEngine.UI and TextMeshPro):
// components that hold what src/ sets, and events that run their listeners. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public TextAnchor alignment { get; set; }
        /// <summary>
        /// fontSize starts at 0 in this stub, while Unity's Text starts at 14.
        /// </summary>
        public int fontSize { get; set; }
        public Font font { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
        /// <summary>
        /// Both values start at their type's default here, while Unity's Outline starts with
        /// half-transparent black and a distance of (1, -1).
        /// </summary>
        public Vector2 effectDistance { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new();

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        private float _value;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new();

        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.RoundToInt(v);
                if (_value == v) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        /// <summary>
        /// Every size starts at 0 in this stub, while Unity's LayoutElement starts each one at -1,
        /// which means unset.
        /// </summary>
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
        public float flexibleWidth { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public float spacing { get; set; }
        /// <summary>
        /// padding starts null in this stub, while Unity's LayoutGroup starts with an empty
        /// RectOffset. The four child flags start false here, while Unity starts them true.
        /// </summary>
        public RectOffset padding { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 4097, Center = 514, Right = 4100 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
