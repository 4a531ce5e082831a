/*
 * Checks whether the running Unity version is in the 2022.3 line, and exposes the expected and
 * actual version text.
 */
using UnityEngine;

namespace PriroTec.MA2VRCF
{
    public static class DALTATRO_UnityVersionChecker
    {
        public static string SupportedVersion => "2022.3.x";
        public static string CurrentVersion => Application.unityVersion;

        public static bool IsSupported()
        {
            // The trailing dot keeps a longer minor number, such as 2022.30, from matching.
            return Application.unityVersion.StartsWith("2022.3.");
        }
    }
}
