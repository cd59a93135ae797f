/*
 * Holds constant patch settings for the PC client: a default patch location, a preferences key, a
 * manifest name and an assembly name.
 */
namespace RanUnityClient.Boot
{
    public static class RanPcPatchInfo
    {
        public const int PcExeGeneration = 1;
        public const string DefaultPatchDir = "https://cdn.patchhost.example/pc/codepatch/";
        public const string PrefsPatchBase = "gardevan.pcPatchBase";
        public const string ManifestLeaf = "patch-manifest.json";
        public const string GameAssembly = "Assembly-CSharp.dll";
    }
}
