namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The slot picker a card opens when it applies to one of several slots. Built by RanHudWindows
    /// on first use; no caller fills it yet, so it shows its frame and closes.
    /// </summary>
    public sealed class RanCardSlotPickWindow : RanPickDialog
    {
        protected override string Title => Tr.T("เลือกช่อง");

        protected override bool Confirm() => Picked >= 0;
    }
}
