namespace RanUnityClient.UI.Theme
{
    // The namespace of the client's UI theme. RanItemPeek, RanItemRefund and RanItemTooltip name it
    // in their using lines; the types they use from the kit live beside their callers
    // (RanUnityClient.World and RanUnityClient.UI), so it declares no type of its own.
}
