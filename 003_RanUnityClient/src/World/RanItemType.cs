namespace RanUnityClient.World
{
    /// <summary>Item type ids (RanItemTable.Item.TypeId) that are tested by name.</summary>
    public static class RanItemType
    {
        /// <summary>Gear worn on the character (weapons, armour, accessories).</summary>
        public const int WearItem = RanItemTable.TypeSuit;
    }
}
