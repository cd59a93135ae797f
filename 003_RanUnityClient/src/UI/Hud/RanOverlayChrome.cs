// UIKIT-SKELETON
namespace RanUnityClient.UI.Hud
{
    public static class RanOverlayChrome {}
}
