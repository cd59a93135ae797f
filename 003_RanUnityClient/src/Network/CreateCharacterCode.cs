namespace RanUnityClient.Network
{
    /// <summary>
    /// Result code of CHA_NEW_FB, the first int of the reply. The server and the client
    /// share these numbers.
    /// </summary>
    public enum CreateCharacterCode
    {
        Ok = 0,
        DuplicateName = 1,
        BadLength = 2,
        SlotsFull = 3,
        SystemError = 4,
        ThaiCharError = 5,
        VietnamCharError = 6,
        BadName = 7,
        BadNameKorea = 8,
        BadNameWb = 9,
        GmRestricted = 10,
    }
}
