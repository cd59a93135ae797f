using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The long-session sweep's purge: drops materials and textures nothing uses any more.</summary>
    public static class RanMaterialCachePurge
    {
        public static void Run()
        {
            Resources.UnloadUnusedAssets();
        }
    }
}
