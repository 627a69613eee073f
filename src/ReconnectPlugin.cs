/*
 * BepInEx entry point. Awake stores the logger, binds four settings in the General section that
 * the patches and the manager read through these static fields, applies every Harmony patch class
 * in the assembly, and attaches a ReconnectManager to the plugin's game object. The static fields
 * stay null until Awake runs, so any code reading their Value depends on this order.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Reconnect
{
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("Rounds.exe")]
    [BepInPlugin(ModId, ModName, Version)]
    public class ReconnectPlugin : BaseUnityPlugin
    {
        public const string ModId = "com.branoto.rounds.reconnect";
        public const string ModName = "Reconnect";
        public const string Version = "1.0.1";

        internal static ManualLogSource Log;
        internal static ConfigEntry<int> ReconnectWindowSeconds;
        internal static ConfigEntry<bool> UseSteamIdAsPhotonUserId;
        internal static ConfigEntry<bool> PauseWhileWaiting;
        internal static ConfigEntry<bool> AllowLateRejoin;

        private void Awake()
        {
            Log = Logger;

            // BepInEx keeps values within the 15 to 300 range; since RoomOptionsPatch multiplies
            // by 1000, the upper bound becomes a PlayerTtl of 300000 milliseconds.
            ReconnectWindowSeconds = Config.Bind("General", "ReconnectWindowSeconds", 300,
                new ConfigDescription(
                    "How long (seconds) a disconnected player's slot is held open. " +
                    "Only the host's value matters. Photon Cloud caps this at 300.",
                    new AcceptableValueRange<int>(15, 300)));
            UseSteamIdAsPhotonUserId = Config.Bind("General", "UseSteamIdAsPhotonUserId", true,
                "Identify players by Steam ID so a player who restarted the game " +
                "can claim their old slot. Turn off only if you test with two game " +
                "instances on the same Steam account.");
            PauseWhileWaiting = Config.Bind("General", "PauseWhileWaiting", true,
                "Freeze the match while a player is reconnecting.");
            AllowLateRejoin = Config.Bind("General", "AllowLateRejoin", true,
                "EXPERIMENTAL: let a player who fully restarted ROUNDS rejoin " +
                "through a Steam invite. The host re-sends map, cards and score. " +
                "In-process reconnects (Wi-Fi drop, timeout) work without this.");

            // Patches are applied before the manager component is added; the patches that read
            // Manager check it for null and keep the original behaviour until it exists.
            new Harmony(ModId).PatchAll(typeof(ReconnectPlugin).Assembly);
            gameObject.AddComponent<ReconnectManager>();
            Log.LogInfo($"{ModName} {Version} loaded");
        }
    }
}
