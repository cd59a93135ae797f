namespace RanUnityClient.UI.Localization
{
    // The namespace of the client's localised UI text. RanItemPeek, RanItemRefund and RanItemTooltip name it
    // in their using lines; the types they use from the kit live beside their callers
    // (RanUnityClient.World and RanUnityClient.UI), so it declares no type of its own.
}
