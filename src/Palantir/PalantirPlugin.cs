using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Palantir.Core;
using UnityEngine;

namespace Palantir
{
    /// <summary>
    /// The plugin that BepInEx creates: binds the settings, applies the patches, makes the media
    /// folders and registers the Palantir piece and its eye effect.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class PalantirPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "WelriDor.Palantir";
        public const string ModName = "Palantir";
        public const string ModVersion = "1.0.0";

        private static readonly Harmony _harmony = new Harmony(ModGUID);

        public static ManualLogSource PalantirLogger { get; private set; } = null!;

        private void Awake()
        {
            PalantirLogger = Logger;
            Registration.Config.Bind(Config);
            Media.EnsureFolders();

            AssetBundle bundle = AssetBundle.LoadFromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("Palantir.Assets.palantir"));
            Registration.Prefab.Register(bundle);
            Registration.Effect.Register(bundle);

            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            PalantirLogger.LogInfo(ModName + " " + ModVersion + " loaded");
        }
    }
}
