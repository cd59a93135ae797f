namespace RanUnityClient.UI.Party
{
    // The namespace of the party UI. RanQuickChat names it in its using lines; the party window
    // parts it uses live in RanUnityClient.UI.Hud, so it declares no type of its own.
}
