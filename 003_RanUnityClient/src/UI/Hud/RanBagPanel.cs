// UIKIT-SKELETON
namespace RanUnityClient.UI.Hud
{
    public sealed class RanBagPanel {}
}
