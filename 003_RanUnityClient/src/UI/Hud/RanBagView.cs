// UIKIT-SKELETON
namespace RanUnityClient.UI.Hud
{
    public sealed class RanBagView { public sealed class Options {} }
}
