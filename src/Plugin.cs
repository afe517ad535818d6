/*
 * Entry point for the mod. Awake publishes the instance and logger for static use, then binds
 * config, registers localization and adds the press RPC, in that order. Registration of the button
 * piece is deferred until the vanilla prefabs exist.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace WebhookButtonMod
{
    // Everyone must have the mod; versions must match up to the minor version.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    internal class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dalrobex.valheim.webhookbutton";
        public const string PluginName = "WebhookButton";
        public const string PluginVersion = "0.1.0";

        internal static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Set first because ButtonNetwork and ButtonPiece reach Plugin.Instance and Plugin.Log
            // from static code.
            Instance = this;
            Log = Logger;

            ModConfig.Bind(Config);
            ModLocalization.Register();
            ButtonNetwork.Init();

            // the piece is registered once the vanilla prefabs are available
            PrefabManager.OnVanillaPrefabsAvailable += ButtonPiece.Register;
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }
    }
}
