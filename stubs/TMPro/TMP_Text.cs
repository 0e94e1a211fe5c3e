// Stand-in for the Unity engine's TextMeshPro text (not the real engine): it holds its text;
// nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    /// <summary>The UI text component that a scene puts on its objects.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
