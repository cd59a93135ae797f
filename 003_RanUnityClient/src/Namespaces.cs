// Namespaces that files of the client name in `using` lines (RemotePlayerManager, WorldNet.VitalsAndMobAttacks,
// WorldNet.MobVisuals, WorldNet.RemotePlayers, RanScreenView, RanDuelBanner, RanDuelInviteWindow) but take no type from: declared here so
// those lines resolve. Types that the files do take live in their own folders (Core, Render).
namespace RanUnityClient.Player { }
namespace RanUnityClient.Character { }
namespace RanUnityClient.Equipment { }
namespace RanUnityClient.Nav { }
namespace RanUnityClient.UI.Character { }
namespace RanUnityClient.UI.Hud.Atlas { }
