// Stand-in for Unity's UI (UnityEngine.UI): components that hold the values set on them; a host clicks a Button
// through onClick and ends an edit through onEndEdit. Nothing is drawn or laid out.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public enum Type { Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public string text = "";
    }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None }
        public Transition transition;
        public ColorBlock colors;
        public void Select() { }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new();
    }

    public class InputField : Selectable
    {
        private string _text = "";
        public Text textComponent;
        public int characterLimit;
        public UnityEvent<string> onEndEdit = new();

        // Keeps at most characterLimit characters (0: no limit) and shows them in textComponent.
        public string text
        {
            get => _text;
            set
            {
                _text = characterLimit > 0 && value.Length > characterLimit ? value[..characterLimit] : value;
                if (textComponent != null) textComponent.text = _text;
            }
        }

        public void ActivateInputField() { }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { FixedColumnCount }
        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
        public TextAnchor childAlignment;
    }
}
