namespace RanUnityClient.World
{
    /// <summary>
    /// What a character is doing, as the action-state broadcast (NET_MSG_ACTION_STATE_BRD)
    /// carries it in its int eAction: standing again, or fallen.
    /// </summary>
    public enum CharacterAction
    {
        Idle = 0,
        Die = 1,
    }
}
