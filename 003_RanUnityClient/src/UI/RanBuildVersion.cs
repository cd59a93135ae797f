using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>The version stamp shown in the corner of the login screen.</summary>
    public static class RanBuildVersion
    {
        /// <summary>
        /// "v" and the app version, with the build the patch manifest was cut from once it is
        /// known, e.g. "v1.0" or "v1.0 (2406a)".
        /// </summary>
        public static string Display
        {
            get
            {
                string build = RanPatchClient.Build;
                return string.IsNullOrEmpty(build)
                    ? "v" + Application.version
                    : "v" + Application.version + " (" + build + ")";
            }
        }
    }
}
