namespace RanUnityClient.Contracts
{
    // The namespace of the contracts between the client's parts. RanPvpClient names it in its
    // using lines but takes no type from it, so it declares no type of its own.
}
