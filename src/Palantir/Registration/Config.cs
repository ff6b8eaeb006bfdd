/*
 * Binds each setting from the plugin's config file and registers all but PairingKeybind with one
 * ConfigSync named after the plugin GUID, so the server's values reach clients. LockConfiguration
 * is registered as the locking entry, which means the lock itself also comes from the server. Bind
 * has to run once before anything reads an entry, since every property stays null until then; the
 * plugin's Awake calls it before loading assets or patching.
 */
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace Palantir.Registration
{
    /// <summary>
    /// The plugin's settings. All but PairingKeybind are synced from the server; while "Lock
    /// Configuration" is on there, a client's own changes do not override them.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Created at the start of Bind; Synced registers entries on it, so it must exist before
        /// the first Synced call.
        /// </summary>
        private static ConfigSync _configSync = null!;

        public static ConfigEntry<bool> LockConfiguration { get; private set; } = null!;
        public static ConfigEntry<float> CameraHeight { get; private set; } = null!;
        public static ConfigEntry<float> MaxUsageTime { get; private set; } = null!;
        public static ConfigEntry<float> TransitionMinDuration { get; private set; } = null!;
        public static ConfigEntry<string> TransitionMediaType { get; private set; } = null!;
        public static ConfigEntry<float> CorruptionDamage { get; private set; } = null!;
        public static ConfigEntry<float> CorruptionTickInterval { get; private set; } = null!;
        public static ConfigEntry<float> StaminaDrain { get; private set; } = null!;
        public static ConfigEntry<float> CorruptionDuration { get; private set; } = null!;
        public static ConfigEntry<bool> CorruptionScalesWithUsage { get; private set; } = null!;
        public static ConfigEntry<float> CorruptionMaxMultiplier { get; private set; } = null!;
        public static ConfigEntry<string> RequiredGlobalKey { get; private set; } = null!;
        public static ConfigEntry<string> RejectionMessage { get; private set; } = null!;
        public static ConfigEntry<float> KnockbackDamage { get; private set; } = null!;
        public static ConfigEntry<float> KnockbackForce { get; private set; } = null!;
        public static ConfigEntry<string> KnockbackStatusEffect { get; private set; } = null!;
        public static ConfigEntry<string> KnockbackEffectName { get; private set; } = null!;
        public static ConfigEntry<bool> RequireDebugModeForPairing { get; private set; } = null!;
        public static ConfigEntry<KeyboardShortcut> PairingKeybind { get; private set; } = null!;

        /// <summary>
        /// Each config.Bind call takes the value the file holds for that section and key, falling
        /// back on the default given here.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // The GUID names this sync, so both server and client must run the same plugin for the
            // values to match up.
            _configSync = new ConfigSync(PalantirPlugin.ModGUID);

            LockConfiguration = config.Bind("General", "Lock Configuration", true, "While on, the server's settings override the clients' own.");
            // The locking entry is added through AddConfigEntry as well, so its own value is
            // synced like the others.
            _configSync.AddLockingConfigEntry(LockConfiguration);
            CameraHeight = Synced(config, "General", "CameraHeight", 1.5f, "Height of the camera point above the stone's top.");
            MaxUsageTime = Synced(config, "General", "MaxUsageTime", 10f, "Seconds a player can look through a stone at once.");

            TransitionMinDuration = Synced(config, "Transition", "TransitionMinDuration", 0f, "Least seconds the transition screen shows; 0 for no hold.");
            TransitionMediaType = Synced(config, "Transition", "TransitionMediaType", "Image", "Image, Video or None, from the WelriDor/Palantir folders.");

            CorruptionDamage = Synced(config, "Corruption", "CorruptionDamage", 2f, "Health lost per tick while viewing.");
            CorruptionTickInterval = Synced(config, "Corruption", "CorruptionTickInterval", 1f, "Seconds between corruption ticks.");
            StaminaDrain = Synced(config, "Corruption", "StaminaDrain", 5f, "Stamina drained per second while viewing.");
            CorruptionDuration = Synced(config, "Corruption", "CorruptionDuration", 0f, "Seconds the corruption lingers after viewing; 0 removes it at once.");
            CorruptionScalesWithUsage = Synced(config, "Corruption", "CorruptionScalesWithUsage", true, "Corruption grows as the usage time runs out.");
            CorruptionMaxMultiplier = Synced(config, "Corruption", "CorruptionMaxMultiplier", 4f, "Corruption multiplier at the end of the usage time.");

            RequiredGlobalKey = Synced(config, "Access", "RequiredGlobalKey", "", "Key a player must hold to use a stone, such as defeated_eikthyr; empty for none.");
            RejectionMessage = Synced(config, "Access", "RejectionMessage", "The Palantir rejects you! Defeat the required boss first.", "Message for a player without the key.");
            KnockbackDamage = Synced(config, "Access", "KnockbackDamage", 20f, "Damage dealt to a rejected player.");
            KnockbackForce = Synced(config, "Access", "KnockbackForce", 10f, "Force that throws a rejected player back.");
            KnockbackStatusEffect = Synced(config, "Access", "KnockbackStatusEffect", "", "Status effect given to a rejected player; empty for none.");
            KnockbackEffectName = Synced(config, "Access", "KnockbackEffectName", "", "Effect prefab shown at a rejection; empty for none.");

            RequireDebugModeForPairing = Synced(config, "Pairing", "RequireDebugModeForPairing", false, "Stones can be paired only in debug mode.");
            // Bound directly instead of through Synced, so each player keeps their own key. The
            // default is F held with LeftAlt, written in the file as "F + LeftAlt".
            PairingKeybind = config.Bind("Pairing", "PairingKeybind", new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt), "Key that selects and pairs stones (not synced).");
        }

        /// <summary>
        /// Returns the plain ConfigEntry and not the SyncedConfigEntry, so callers read Value as
        /// usual while ServerSync changes that value underneath them.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigFile config, string section, string key, T value, string description)
        {
            ConfigEntry<T> entry = config.Bind(section, key, value, description);
            // The SyncedConfigEntry that AddConfigEntry returns is not kept; the ConfigSync holds
            // it in its own list.
            _configSync.AddConfigEntry(entry);
            return entry;
        }
    }
}
