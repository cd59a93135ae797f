// UIKIT-SKELETON
namespace RanUnityClient.UI.Localization
{
    
}
