namespace RanUnityClient.World
{
    /// <summary>
    /// The animation set a character uses, by what is in its hands (or what it rides). The
    /// numbers 0-20 follow the animation file codes ("00" bare hands ... "20" trick box) that
    /// RanWeaponSubtype maps them to; the kinds after them have no numbered file.
    /// </summary>
    public enum RanAniSubType
    {
        None = 0,
        Dagger = 1,
        Stick = 2,
        OneSaber = 3,
        OneHandSword = 4,
        TwoSaber = 5,
        TwoHandSword = 6,
        BigSaber = 7,
        BigSword = 8,
        Gwon = 9,
        Bow = 10,
        Spear = 11,
        ExtremeGlove = 12,
        Rifle = 13,
        Pistol = 14,
        ThrowingKnife = 15,
        Side = 16,
        DualSpear = 17,
        TrickStick = 18,
        TrickWhip = 19,
        TrickBox = 20,
        EitherSword = 21,
        EitherSaber = 22,
        ActorHammer = 23,
        ActorShield = 24,
        ActorUmbrella = 25,
        HoverBoard = 26,
        BikeA = 27,
        BikeB = 28,
        BikeC = 29,
        BikeD = 30,
        CarA = 31,
        RearCarA = 32,
    }
}
