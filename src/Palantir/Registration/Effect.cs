using UnityEngine;

namespace Palantir.Registration
{
    /// <summary>
    /// Effects from the plugin's asset bundle.
    /// </summary>
    public static class Effect
    {
        /// <summary>
        /// Played at a stone when its eye opens.
        /// </summary>
        public static GameObject? EyeSFX { get; private set; }

        public static void Register(AssetBundle bundle)
        {
            EyeSFX = bundle.LoadAsset<GameObject>("sfx_palantir_eye");
        }
    }
}
