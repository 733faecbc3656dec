// Stands in for Unity's UI parts (UnityEngine.Events, UnityEngine.UI) and TextMeshPro: they hold what is set on them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            this.listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (var listener in this.listeners.ToList())
            {
                Engine.Safe(() => listener());
            }
        }

        // A clone's event: listeners that called a part of the cloned hierarchy call the clone's part.
        internal UnityEvent Copy(Dictionary<Object, Object> map)
        {
            var copy = new UnityEvent();
            foreach (var listener in this.listeners)
            {
                copy.listeners.Add(listener.Target is Object target && map.TryGetValue(target, out var inClone)
                    ? (UnityAction)System.Delegate.CreateDelegate(typeof(UnityAction), inClone, listener.Method)
                    : listener);
            }
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }

    public class Slider : Component
    {
        /// <summary>
        /// A plain field here, while Unity's Slider clamps value to its range and raises
        /// onValueChanged when it is set.
        /// </summary>
        public float value;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.Component
    {
        public string text = "";
    }

    public class TMP_Dropdown : UnityEngine.Component
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        public List<OptionData> options = new List<OptionData>();
        /// <summary>
        /// Unity's dropdown also raises onValueChanged when value changes, while here it is a plain
        /// field.
        /// </summary>
        public int value;
    }
}
