/*
 * Entry point loaded by BepInEx: it reads the config, installs the guards and patches, and ensures
 * a single persistent EncounterManager object exists once config has succeeded. Awake sets the
 * static logger and config before anything else; if config throws, Ready stays false and nothing
 * further is installed. The manager is created on scene load if it is missing, and re-created from
 * Update if it is ever destroyed.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DangerousWaters
{
    /// <summary>
    /// DANGEROUS WATERS
    ///
    /// A BepInEx mod that spawns pirate ships when the player lingers in
    /// "dangerous waters" - far from any port, in daylight.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class DangerousWatersPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.seafarer.dangerouswaters";
        public const string PluginName = "Dangerous Waters";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// Static handles set in Awake so other classes can reach the plugin and its logger; they
        /// are null until Awake runs.
        /// </summary>
        public static DangerousWatersPlugin Instance;
        public static ManualLogSource Log;

        private GameObject _managerObject;

        /// <summary>
        /// False if config failed to initialise - the mod stays inert rather than
        /// running with undefined behaviour.
        /// </summary>
        public static bool Ready { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config FIRST - everything that follows reads it.
            try
            {
                DWConfig.Init(Config);
                // Ready is set only after Init returns, and EnsureManager checks it, so a failed
                // config means no manager is ever created.
                Ready = true;
            }
            catch (System.Exception e)
            {
                Log.LogError("CONFIG FAILED - the mod will not run. " + e);
                Ready = false;
                // Returning here also skips every Apply call below and the sceneLoaded
                // subscription.
                return; // nothing that follows works without config
            }

            Log.LogInfo("==================================================");
            Log.LogInfo("Dangerous Waters v" + PluginVersion + " loaded successfully.");
            Log.LogInfo(DWConfig.Diagnostics != null && DWConfig.Diagnostics.Value
                ? "Diagnostic instruments ON - seat watch, carry probe, trim reports, lid testimony and slide warnings all running. Expect them to cost frames."
                : "Diagnostic instruments OFF - nothing of ours ticks for them.");
            Log.LogInfo("Force spawn:   " + DWConfig.KeyForceSpawn.Value);
            Log.LogInfo("Status report: " + DWConfig.KeyReport.Value);
            Log.LogInfo("==================================================");

            DWSaveGuard.Apply();
            DWServeGuard.Apply();
            DWPortPart.Apply();
            DWPrefabs.Apply();
            DWShop.Apply();
            DWCrates.Apply();
            DWItemQuiet.Apply();
            DWServeGun.Apply();
            DWNativeItem.ApplyShipItemGuards();

            // Removed again in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            EnsureManager();
        }

        private void Update()
        {
            // Unity's overloaded null check makes a destroyed manager read as null here, so it is
            // re-created on the next frame.
            if (Ready && _managerObject == null) EnsureManager();
        }

        private void EnsureManager()
        {
            if (!Ready) return; // config failed - see Awake()
            if (_managerObject != null) return;
            _managerObject = new GameObject("DangerousWatersManager");
            _managerObject.AddComponent<EncounterManager>();
            // Keeps the manager alive across scene loads, so later OnSceneLoaded calls find it
            // already present.
            DontDestroyOnLoad(_managerObject);
            Log.LogInfo("Encounter manager created.");
        }
    }
}
