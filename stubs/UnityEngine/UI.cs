// Stand-in for Unity's UI: UnityEngine.Events (UnityEvent), UnityEngine.EventSystems (pointer clicks),
// UnityEngine.UI (Graphic, Image, Selectable, Button, ScrollRect, Scrollbar, Mask, RectMask2D, GraphicRaycaster)
// and Canvas / CanvasGroup. Nothing is drawn: these keep their settings, and Button answers clicks.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    // Runtime listeners only.
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        /// <summary>
        /// Nothing removes listeners in this stub, while Unity's UnityEvent also has RemoveListener
        /// and RemoveAllListeners.
        /// </summary>
        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (var call in _calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in _calls.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public InputButton button { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }

        // The outermost Canvas above (or this one).
        public Canvas rootCanvas
        {
            get
            {
                var top = this;
                for (var t = transform._parent; t != null; t = t._parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null)
                        top = c;
                }
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        /// <summary>
        /// These start at 0 and false here, while a new CanvasGroup in Unity has alpha 1 and is
        /// interactable.
        /// </summary>
        public float alpha { get; set; }
        public bool interactable { get; set; }
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Checks only the button and IsActive; Unity's Button also ignores clicks while it is
            // not interactable.
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive())
                return;
            onClick.Invoke();
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public bool inertia { get; set; }
        public float scrollSensitivity { get; set; }
    }

    public class Scrollbar : Selectable
    {
    }

    public class Mask : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }
}
