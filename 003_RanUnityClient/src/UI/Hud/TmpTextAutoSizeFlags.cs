namespace RanUnityClient.UI.Hud
{
    /// <summary>Line budgets for RanAtlasWindow.WrapInside: MinMax fits between one line and its default two.</summary>
    public static class TmpTextAutoSizeFlags
    {
        public const int MinMax = 2;
    }
}
