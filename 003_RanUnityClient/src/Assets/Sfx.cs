namespace RanUnityClient.Assets
{
    /// <summary>Names of the sound effects that are played by asset name (RanAudioManager.PlaySFX(string)).</summary>
    public static class Sfx
    {
        /// <summary>The sting when the own character dies (RanDeathOverlay).</summary>
        public const string Death = "death";
    }
}
