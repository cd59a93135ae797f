// Stand-in for the Unity engine (not the engine): the TMPro namespace that the client names, with the package's text base.
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>The text base of the package, holding its text as set.</summary>
    public abstract partial class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
    }
}
