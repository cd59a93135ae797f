namespace RanUnityClient.Services
{
    // The namespace of the client's services. RanClubModals, RanPartyJoinAskWindow and
    // RanPartyWindowParts name it in their using lines; the types they use live beside them
    // (RanUnityClient.World and RanUnityClient.UI.Hud), so it declares no type of its own.
}
