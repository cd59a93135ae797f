namespace RanUnityClient.World
{
    /// <summary>
    /// Random option types: how a stored option value is read and shown. Whether a type is a
    /// whole number or a percentage comes from the ITEM_RANDOM_OPT_INTEGER table of the item
    /// scales (its value is the type's format).
    /// </summary>
    public static class RanRandomOptType
    {
        /// <summary>Format of a percentage type.</summary>
        public const int FORMAT_PERCENT = 0;
        /// <summary>Format of a whole-number type.</summary>
        public const int FORMAT_INT = 1;

        /// <summary>True when the type is shown as a whole number, not a percentage.</summary>
        public static bool IsInteger(int type)
        {
            return (int)RanItemScales.RandomOptInteger(type) == FORMAT_INT;
        }

        /// <summary>The stored 16-bit value as a number; the scale table turns it into the shown unit.</summary>
        public static float Read(int type, short stored)
        {
            return stored;
        }
    }
}
