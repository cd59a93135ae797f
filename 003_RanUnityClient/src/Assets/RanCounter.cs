namespace RanUnityClient.Assets
{
    /// <summary>
    /// The runtime counters that <see cref="RanRuntimeCounters"/> keeps, in the order of its name
    /// list; counters past that list report their enum name. N is the count.
    /// </summary>
    public enum RanCounter
    {
        LazyReq,
        LazyMiss,
        LazyEvict,
        LazyEvictMB,
        GoldIndexMismatch,
        GoldMissCreate,
        CompletionApplied,
        CompletionGiveUp,
        CompletionMaxSec,
        SweepCount,
        SweepMsMax,
        SfxRetryHit,
        ClipOff,
        MissPiece,
        BundleFail,
        BundleRetry,
        BundleStall,
        NoNavmesh,
        Exceptions,
        StaleMiss,
        StaleCap5s,
        FxCapped,
        OutfitDowngrade,
        Login5Retry,
        Login5WaitSecMax,
        HeapGrowEvents,
        PreGrowGrantedMB,
        RtCountMax,
        /// <summary>A mob model came up with no animator controller.</summary>
        MobNoController,
        N
    }
}
