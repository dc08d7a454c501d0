// Stand-in for Unity's UI and event types the wardrobe uses: Image, Button, UnityEvent and
// UnityAction, TextMeshPro text, and the netcode and collection types of the chat RPC.
using System.Text;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite? sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool preserveAspect { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace Unity.Collections
{
    /// <summary>A UTF-8 string of at most 509 bytes, as a fixed 512-byte struct holds.</summary>
    public struct FixedString512Bytes
    {
        public const int UTF8MaxLengthInBytes = 509;
        private readonly string _value;

        public FixedString512Bytes(string source)
        {
            if (Encoding.UTF8.GetByteCount(source) > UTF8MaxLengthInBytes)
                throw new ArgumentException($"Value '{source}' is too long to fit in a FixedString512Bytes.");
            _value = source;
        }

        public readonly string Value => _value ?? "";
        public override readonly string ToString() => Value;
    }
}

namespace Unity.Netcode
{
    public struct RpcParams { }
}
