// UIKIT-SKELETON
namespace RanUnityClient.UI.Hud
{
    public sealed class RanBagGrid { public sealed class Style {} public enum InputMode { TapHold, HudButton } }
}
