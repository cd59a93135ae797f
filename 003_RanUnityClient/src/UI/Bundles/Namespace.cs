namespace RanUnityClient.UI.Bundles
{
    // The namespace of the UI's resource bundles. RanQuickChat names it in its using lines; the
    // atlas and skin it uses live in RanUnityClient.UI.Hud, so it declares no type of its own.
}
