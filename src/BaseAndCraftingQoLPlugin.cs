/*
 * Loads the mod, binds every setting to the config file and applies the Harmony patches of each
 * feature class. All feature code reads the static ConfigEntry fields declared here through .Value
 * at the moment of use, so a changed entry takes effect on the next patched call without
 * re-patching. Awake has to bind these fields before any patch runs, because the patch methods
 * read them unguarded. Update drives the two timed parts of the base optimizer: the per-frame wear
 * budget reset and a shadow scan about every half second.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin; the same GUID names the
    /// Harmony instance, so UnpatchSelf removes only this plugin's patches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BaseAndCraftingQoLPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.norberex.baseandcraftingqol";
        public const string PluginName = "Base And Crafting QoL";
        public const string PluginVersion = "1.0.20";

        /// <summary>
        /// Base optimizer settings, read by OptimizerPatches for the wear, flicker, smoke and
        /// object-creation limits and by LightShadowManager for shadow distance and count.
        /// </summary>
        internal static ConfigEntry<bool> BaseOptimizerEnabled;
        internal static ConfigEntry<int> MaxShadowLights;
        internal static ConfigEntry<float> ShadowLightDistance;
        internal static ConfigEntry<float> LightFlickerDistance;
        internal static ConfigEntry<float> WearUpdateInterval;
        internal static ConfigEntry<int> MaxWearUpdatesPerFrame;
        internal static ConfigEntry<int> MaxSmokeCount;
        internal static ConfigEntry<int> MaxObjectsCreatedPerFrame;

        /// <summary>
        /// Vehicle settings; every check in DismantlePatches also requires
        /// DismantleVehiclesEnabled, so turning it off disables the three entries below as well.
        /// </summary>
        internal static ConfigEntry<bool> DismantleVehiclesEnabled;
        internal static ConfigEntry<bool> IgnoreCraftingStationForVehicles;
        internal static ConfigEntry<bool> AllowDismantleWhileOnBoard;
        internal static ConfigEntry<bool> CollectPartsToInventory;

        /// <summary>
        /// Overfill of a kind applies only when both Enabled and that kind's own flag are true, as
        /// CanAddOre and CanAddFuel test.
        /// </summary>
        internal static ConfigEntry<bool> SmelterOverfillEnabled;
        internal static ConfigEntry<bool> AllowOverfillOre;
        internal static ConfigEntry<bool> AllowOverfillFuel;

        internal static ConfigEntry<bool> FermenterTimerEnabled;
        internal static ConfigEntry<bool> FermenterShowAsPercentage;

        internal static ConfigEntry<bool> SafeIdolUpgradeEnabled;

        internal static ConfigEntry<bool> HotTubBuffEnabled;
        internal static ConfigEntry<bool> RequireHotTubLit;
        internal static ConfigEntry<float> HotTubSoakRadius;

        internal static ConfigEntry<bool> FastTeleportEnabled;
        internal static ConfigEntry<float> MinFadeDelay;
        internal static ConfigEntry<float> MinDistantWait;

        internal static ConfigEntry<bool> PrecisionMiningEnabled;
        internal static ConfigEntry<float> PrecisionMiningRadius;

        /// <summary>
        /// Kept so OnDestroy can remove the patches again.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Unscaled seconds gathered since the last shadow scan.
        /// </summary>
        private float _lightScanTimer;

        private void Awake()
        {
            // Each Bind creates or reads the entry under the given section and key; the third
            // argument is the default written when the file has no value.
            BaseOptimizerEnabled = Config.Bind("1_BaseOptimizer", "Enabled", true, "Enable base frametime optimizations.");
            MaxShadowLights = Config.Bind("1_BaseOptimizer", "MaxShadowLights", 4, "Max nearby base lights allowed to cast shadows.");
            ShadowLightDistance = Config.Bind("1_BaseOptimizer", "ShadowLightDistance", 20f, "Max distance (m) for base light shadows.");
            LightFlickerDistance = Config.Bind("1_BaseOptimizer", "LightFlickerDistance", 35f, "Max distance (m) for LightFlicker updates.");
            WearUpdateInterval = Config.Bind("1_BaseOptimizer", "WearUpdateInterval", 5f, "Seconds between WearNTear updates on settled pieces.");
            MaxWearUpdatesPerFrame = Config.Bind("1_BaseOptimizer", "MaxWearUpdatesPerFrame", 30, "Max settled WearNTear updates per frame (0 = unlimited).");
            MaxSmokeCount = Config.Bind("1_BaseOptimizer", "MaxSmokeCount", 30, "Soft cap on active smoke spheres.");
            MaxObjectsCreatedPerFrame = Config.Bind("1_BaseOptimizer", "MaxObjectsCreatedPerFrame", 10, "Max ZNetScene objects instantiated per frame while playing (0 = vanilla).");

            DismantleVehiclesEnabled = Config.Bind("2_DismantleVehicles", "Enabled", true, "Enable dismantling boats and carts without a workbench.");
            IgnoreCraftingStationForVehicles = Config.Bind("2_DismantleVehicles", "IgnoreCraftingStationForVehicles", true, "Dismantle boats and carts anywhere.");
            AllowDismantleWhileOnBoard = Config.Bind("2_DismantleVehicles", "AllowDismantleWhileOnBoard", true, "Allow dismantling a boat while standing on it (blocked if another player is onboard).");
            CollectPartsToInventory = Config.Bind("2_DismantleVehicles", "CollectPartsToInventory", true, "Put dismantled vehicle parts directly into your inventory.");

            SmelterOverfillEnabled = Config.Bind("3_SmelterOverfill", "Enabled", true, "Allow forcing more than 20 items into smelters/kilns/blast furnaces.");
            AllowOverfillOre = Config.Bind("3_SmelterOverfill", "AllowOverfillOre", true, "Allow overfilling ore/processable items.");
            AllowOverfillFuel = Config.Bind("3_SmelterOverfill", "AllowOverfillFuel", true, "Allow overfilling fuel.");

            FermenterTimerEnabled = Config.Bind("4_FermenterTimer", "Enabled", true, "Show remaining fermentation time on Fermenter hover text.");
            FermenterShowAsPercentage = Config.Bind("4_FermenterTimer", "ShowAsPercentage", false, "Show percentage instead of time remaining.");

            SafeIdolUpgradeEnabled = Config.Bind("5_SafeIdolUpgrade", "Enabled", true, "At the Forge of Potential, failed idol upgrades only consume the idol.");

            HotTubBuffEnabled = Config.Bind("6_HotTubBuff", "Enabled", true, "Soaking in a hot tub gives your highest comfort level ever reached.");
            RequireHotTubLit = Config.Bind("6_HotTubBuff", "RequireLit", true, "Only lit (fueled) hot tubs count.");
            HotTubSoakRadius = Config.Bind("6_HotTubBuff", "SoakRadius", 2f, "Max horizontal distance (m) from a hot tub that counts as soaking.");

            FastTeleportEnabled = Config.Bind("7_FastTeleport", "Enabled", true, "Remove artificial 2s/8s portal teleport delays.");
            MinFadeDelay = Config.Bind("7_FastTeleport", "MinFadeDelay", 0.15f, "Initial delay (seconds) before moving to destination.");
            MinDistantWait = Config.Bind("7_FastTeleport", "MinDistantWait", 0.25f, "Minimum wait (seconds) on distant teleports.");

            PrecisionMiningEnabled = Config.Bind("8_PrecisionMining", "Enabled", true, "When a pickaxe swing clips a wall/floor and misses ore, apply a tight aimed fallback hit to MineRock5 chunks in your crosshair.");
            PrecisionMiningRadius = Config.Bind("8_PrecisionMining", "AimRadius", 0.25f, "Spherecast aim radius (m) for hitting recessed MineRock5 ore chunks.");

            // PatchAll with a type applies only the patch methods declared in that class, so a
            // feature class left out of this list is never patched.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(OptimizerPatches));
            _harmony.PatchAll(typeof(DismantlePatches));
            _harmony.PatchAll(typeof(SmelterPatches));
            _harmony.PatchAll(typeof(FermenterPatches));
            _harmony.PatchAll(typeof(HotTubPatches));
            _harmony.PatchAll(typeof(IdolUpgradePatches));
            _harmony.PatchAll(typeof(TeleportPatches));
            _harmony.PatchAll(typeof(PrecisionMiningPatches));

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void Update()
        {
            if (BaseOptimizerEnabled.Value)
            {
                // Clears the wear-update counter once per frame even on frames with no UpdateWear
                // call; the repeat call from the wear prefix on the same frame changes nothing.
                OptimizerPatches.ResetFrameBudget();
                // Unscaled time keeps the scan running when the game's time scale is changed or
                // zero. At 60 fps the timer passes 0.5 after about 30 frames, and resetting it to
                // zero drops the overshoot, so the real period is slightly above half a second.
                _lightScanTimer += Time.unscaledDeltaTime;
                if (_lightScanTimer >= 0.5f)
                {
                    _lightScanTimer = 0f;
                    LightShadowManager.UpdateShadowBudget();
                }
            }
        }

        private void OnDestroy()
        {
            // Null-conditional so teardown does not throw if Awake stopped before the Harmony
            // instance was created.
            _harmony?.UnpatchSelf();
        }
    }
}
