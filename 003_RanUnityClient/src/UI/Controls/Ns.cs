// UIKIT-SKELETON
namespace RanUnityClient.UI.Controls
{
    
}
