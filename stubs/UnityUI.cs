// Stand-in for Unity's UI packages (UnityEngine.UI, UnityEngine.Events) and TextMesh Pro (TMPro):
// buttons with their click events, images and text labels. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Type type;
    }
}

namespace TMPro
{
    /// <summary>
    /// TMP_Text is abstract in TextMesh Pro, so AddComponent&lt;TMP_Text&gt; works only here; there
    /// a concrete subclass must be added.
    /// </summary>
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public bool richText, enableAutoSizing;
        public float fontSize = 24, fontSizeMin, fontSizeMax;
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
}
