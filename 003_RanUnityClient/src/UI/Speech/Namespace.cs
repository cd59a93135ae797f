namespace RanUnityClient.UI.Speech
{
    // The namespace of the speech (head chat) UI. RanRankPlate names it in its using lines; the
    // head chat it uses lives in RanUnityClient.World, so it declares no type of its own.
}
