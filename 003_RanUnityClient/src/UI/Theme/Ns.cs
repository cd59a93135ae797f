// UIKIT-SKELETON
namespace RanUnityClient.UI.Theme
{
    
}
