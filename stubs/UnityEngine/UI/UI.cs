// Stand-in for the Unity engine (not the real engine): the UI components that the package uses.
// They hold their state and raise their events; nothing is drawn or laid out.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>A drawn UI element: its colour (white unless set).</summary>
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class Image : Graphic
    {
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class Slider : MonoBehaviour
    {
        private float _value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>Setting a different value raises onValueChanged.</summary>
        public float value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        public class SliderEvent : UnityEvent<float>
        {
        }
    }

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
