// Stand-in for Unity's UI components: Text, InputField and Image hold what they would draw.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
        public Color color = Color.black;
    }

    public class InputField : Component
    {
        public string text = "";
        public Text textComponent;
        public Color selectionColor;

        // Focus and caret only matter to a keyboard on screen; the typed text arrives through the start.
        public void ActivateInputField() { }
        public void Select() { }
        public void MoveTextEnd(bool shift) { }
    }

    public class Image : Component
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
}
