using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BaseAndCraftingQoL.Tests
{
    /// <summary>One test a job of shared/JOBS.md, numbered alike, then the rules they rest on.</summary>
    public class JobTests
    {
        [Fact]
        public void Job01_LoadHonoursTheConfigFilePatchesEveryFeatureAndUnloadRemovesThePatches()
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                using (new World("[1_BaseOptimizer]\nMaxSmokeCount = 7\n"))
                {
                    Assert.Equal(7, BaseAndCraftingQoLPlugin.MaxSmokeCount.Value);
                    string file = File.ReadAllText(World.ConfigPath);
                    Assert.Contains("MaxSmokeCount = 7", file);
                    Assert.Contains("[6_HotTubBuff]", file);
                    Assert.Contains("AimRadius = 0.25", file);
                    Assert.Contains("Base And Crafting QoL v1.0.20 loaded.", log.ToString());
                    var patched = Harmony.GetAllPatchedMethods()
                        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(BaseAndCraftingQoLPlugin.PluginGuid))
                        .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
                    Assert.Subset(patched.ToHashSet(), new[] { "WearNTear.UpdateWear", "Player.RemovePiece", "Smelter.OnAddOre", "Fermenter.GetHoverText", "SE_Rested.CalculateComfortLevel", "PotentialForge.OnUpgradeFailed", "Player.UpdateTeleport", "Attack.DoMeleeAttack" }.ToHashSet());
                }
                Assert.False(Harmony.HasAnyPatches(BaseAndCraftingQoLPlugin.PluginGuid));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Job02_SettledPiecesSkipTheirFirstSightingThenUpdateOnTheirTimerWithinTheFrameBudget()
        {
            using var world = new World();
            BaseAndCraftingQoLPlugin.MaxWearUpdatesPerFrame.Value = 2;
            WearNTear[] pieces = Enumerable.Range(0, 3).Select(i => World.Spawn<WearNTear>("piece", default)).ToArray();
            EngineLoop.RunFrame(40f);
            Assert.All(pieces, p => Assert.Equal(0f, p.m_lastWearTime));
            EngineLoop.RunFrame(5f);
            Assert.Equal(2, pieces.Count(p => p.m_lastWearTime == Time.time));
            EngineLoop.RunFrame(1f);
            Assert.Equal(1, pieces.Count(p => p.m_lastWearTime == Time.time));
            Assert.All(pieces, p => Assert.NotEqual(0f, p.m_lastWearTime));
        }

        [Fact]
        public void Job03_FarLightsDontFlicker()
        {
            using var world = new World();
            Light near = FlickerLight(new Vector3(10f, 0f, 0f)), far = FlickerLight(new Vector3(50f, 0f, 0f));
            near.intensity = far.intensity = 0f;
            near.GetComponent<LightFlicker>().CustomUpdate();
            far.GetComponent<LightFlicker>().CustomUpdate();
            Assert.NotEqual(0f, near.intensity);
            Assert.Equal(0f, far.intensity);
        }

        [Fact]
        public void Job04_SmokePastTheCapGetsPresetTimings()
        {
            using var world = new World();
            BaseAndCraftingQoLPlugin.MaxSmokeCount.Value = 2;
            Smoke[] smoke = Enumerable.Range(0, 3).Select(i => World.Spawn<Smoke>("smoke", default)).ToArray();
            FieldInfo time = AccessTools.Field(typeof(Smoke), "m_time"), fade = AccessTools.Field(typeof(Smoke), "m_fadetime");
            Assert.Equal(3f, (float)fade.GetValue(smoke[1]));
            Assert.Equal(1.5f, (float)time.GetValue(smoke[2]));
            Assert.Equal(0.75f, (float)fade.GetValue(smoke[2]));
        }

        [Fact]
        public void Job05_ObjectCreationIsClampedExceptWhileTeleporting()
        {
            using var world = new World();
            var zdos = Enumerable.Range(0, 100).Select(i => new ZDO()).ToList();
            ZNetScene.instance.CreateObjectsSorted(zdos, 100);
            Assert.Equal(10, ZNetScene.instance.NrOfInstances());
            world.Player.TeleportTo(new Vector3(500f, 0f, 0f), Quaternion.identity, true);
            ZNetScene.instance.CreateDistantObjects(zdos, 100);
            Assert.Equal(100, ZNetScene.instance.NrOfInstances());
        }

        [Fact]
        public void Job06_OnlyTheNearestLightsInRangeKeepTheirShadows()
        {
            using var world = new World();
            Light[] lights = Enumerable.Range(1, 6).Select(i => FlickerLight(new Vector3(i * 2f, 0f, 0f))).ToArray();
            Light distant = FlickerLight(new Vector3(60f, 0f, 0f));
            EngineLoop.RunFrame(0.6f);
            LightShadows on = LightShadows.Soft, off = LightShadows.None;
            Assert.Equal(new[] { on, on, on, on, off, off }, lights.Select(l => l.shadows));
            Assert.Equal(LightShadows.None, distant.shadows);
            world.Player.transform.position = distant.transform.position;
            EngineLoop.RunFrame(0.6f);
            Assert.Equal(LightShadows.Soft, distant.shadows);
        }

        [Fact]
        public void Job07_VehiclesAreRemovedWithoutTheirStationButNotWithAnotherPlayerAboard()
        {
            using var world = new World();
            CraftingStation workbench = World.Spawn<CraftingStation>("piece_workbench", new Vector3(500f, 0f, 0f));
            workbench.m_name = "$piece_workbench";
            Piece cart = Vehicle<Vagon>(workbench);
            world.Player.m_hoveringPiece = cart;
            Assert.True(world.Player.RemovePiece());
            Assert.True(cart == null);

            Piece ship = Vehicle<Ship>(workbench);
            Player other = World.Spawn<Player>("Player", default);
            EngineLoop.RunFrame(0.02f);
            world.Player.m_hoveringPiece = ship;
            Assert.False(world.Player.RemovePiece());
            // With only the local player aboard, the ship goes.
            other.transform.position = new Vector3(50f, 0f, 0f);
            EngineLoop.RunFrame(0.02f);
            Assert.True(world.Player.RemovePiece());
        }

        [Fact]
        public void Job08_RemovedVehiclePartsGoToTheInventoryAndTheRestDropsInMaxStacks()
        {
            using var world = new World();
            Inventory inventory = world.Player.GetInventory();
            inventory.AddItem(World.Item("Stone", 1).gameObject, 31);
            ItemDrop wood = World.Item("Wood", 10);
            Piece cart = Vehicle<Vagon>(null);
            cart.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 25 } };
            cart.m_placeEffect.m_effectPrefabs = new[] { "vfx_Place" };
            world.Player.m_hoveringPiece = cart;

            Assert.True(world.Player.RemovePiece());
            Assert.Equal(10, inventory.CountItems("Wood"));
            var dropped = Object.FindObjectsOfType<ItemDrop>().Where(d => d != wood && d.name == "Wood").Select(d => d.m_itemData.m_stack);
            Assert.Equal(new[] { 5, 10 }, dropped.OrderBy(n => n));
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), go => go.name == "vfx_Place");
        }

        [Fact]
        public void Job09_SmeltersTakeOreAndFuelPastTheirLimitsOnlyWithOverfill()
        {
            using var world = new World();
            Inventory inventory = world.Player.GetInventory();
            inventory.AddItem(World.Item("CopperOre", 50).gameObject, 5);
            inventory.AddItem(World.Item("Coal", 50).gameObject, 5);
            Smelter smelter = World.Spawn<Smelter>("smelter", default);
            smelter.m_maxOre = 1;
            smelter.m_maxFuel = 1;

            BaseAndCraftingQoLPlugin.SmelterOverfillEnabled.Value = false;
            Assert.True(smelter.OnAddOre(world.Player, inventory.GetItem("CopperOre")));
            Assert.True(smelter.OnAddFuel(world.Player, inventory.GetItem("Coal")));
            Assert.False(smelter.OnAddOre(world.Player, inventory.GetItem("CopperOre")));
            Assert.False(smelter.OnAddFuel(world.Player, inventory.GetItem("Coal")));

            BaseAndCraftingQoLPlugin.SmelterOverfillEnabled.Value = true;
            Assert.True(smelter.OnAddOre(world.Player, inventory.GetItem("CopperOre")));
            Assert.True(smelter.OnAddFuel(world.Player, inventory.GetItem("Coal")));
            Assert.Equal(2, smelter.GetQueueSize());
            Assert.Equal(3, inventory.CountItems("Coal"));
        }

        [Fact]
        public void Job10_FermenterShowsRemainingTimePercentageAndReady()
        {
            using var world = new World();
            Inventory inventory = world.Player.GetInventory();
            inventory.AddItem(World.Item("MeadBase", 10).gameObject, 1);
            Fermenter fermenter = World.Spawn<Fermenter>("fermenter", default);
            Assert.True(fermenter.AddItem(world.Player, inventory.GetItem("MeadBase")));

            EngineLoop.RunFrame(1200.5f);
            Assert.Contains("19m 59s", fermenter.GetHoverText());
            BaseAndCraftingQoLPlugin.FermenterShowAsPercentage.Value = true;
            Assert.Contains("50%", fermenter.GetHoverText());
            BaseAndCraftingQoLPlugin.FermenterShowAsPercentage.Value = false;
            EngineLoop.RunFrame(1199.25f);
            Assert.Contains("Ready", fermenter.GetHoverText());
        }

        [Fact]
        public void Job11_SoakingInALitHotTubGivesTheHighestComfortEverReached()
        {
            using var world = new World();
            ZDO tub = HotTub(out Chair seat);
            Assert.Equal(6, ComfortReachedAtABed(world.Player));
            tub.Set(ZDOVars.s_fuel, 1f);
            Assert.True(seat.Interact(world.Player, false, false));
            Assert.Equal(6, SE_Rested.CalculateComfortLevel(world.Player));
            Assert.Equal(6, SE_Rested.CalculateComfortLevel(false, world.Player.transform.position));
            tub.Set(ZDOVars.s_fuel, 0f);
            Assert.Equal(1, SE_Rested.CalculateComfortLevel(world.Player));
            // Attached to a ship far away after leaving the seat: not soaking.
            tub.Set(ZDOVars.s_fuel, 1f);
            world.Player.AttachStart(World.Spawn<Ship>("ship", new Vector3(-100f, 0f, 0f)).transform);
            Assert.Equal(1, SE_Rested.CalculateComfortLevel(world.Player));
        }

        [Fact]
        public void Job12_AFailedIdolUpgradeCostsOnlyTheIdol()
        {
            using var world = new World();
            Inventory inventory = world.Player.GetInventory();
            ItemDrop idol = World.Item("Idol", 1), coins = World.Item("Coins", 999);
            PotentialForge forge = World.Spawn<PotentialForge>("forge", default);
            forge.m_successChance = 0f;
            forge.m_upgradeMaterials = new[] { new Piece.Requirement { m_resItem = coins, m_amount = 50 } };
            inventory.AddItem(coins.gameObject, 50);

            foreach (bool safe in new[] { true, false })
            {
                BaseAndCraftingQoLPlugin.SafeIdolUpgradeEnabled.Value = safe;
                inventory.AddItem(idol.gameObject, 1);
                Assert.False(forge.UpgradeIdol(world.Player, inventory.GetItem("Idol")));
                Assert.Equal(0, inventory.CountItems("Idol"));
                Assert.Equal(safe ? 50 : 0, inventory.CountItems("Coins"));
            }
        }

        [Fact]
        public void Job13_PortalsWaitOnlyTheConfiguredDelays()
        {
            using var world = new World();
            var near = new Vector3(10f, 0f, 0f);
            world.Player.TeleportTo(near, Quaternion.identity, false);
            World.Frames(4, 0.05f);
            Assert.Equal(near, world.Player.transform.position);
            Assert.False(world.Player.IsTeleporting());

            world.Player.TeleportTo(new Vector3(1000f, 0f, 0f), Quaternion.identity, true);
            World.Frames(7, 0.05f);
            Assert.False(world.Player.IsTeleporting());

            BaseAndCraftingQoLPlugin.FastTeleportEnabled.Value = false;
            world.Player.TeleportTo(near, Quaternion.identity, false);
            World.Frames(20, 0.05f);
            Assert.True(world.Player.IsTeleporting());
            Assert.Equal(new Vector3(1000f, 0f, 0f), world.Player.transform.position);
        }

        [Fact]
        public void Job14_APickaxeSwingStoppedByAWallReachesTheOreInTheCrosshair()
        {
            using var world = new World();
            World.Spawn<SphereCollider>("wall", new Vector3(0f, 1.6f, 1f)).radius = 0.4f;
            MineRock5 rock = OreChunkAt(new Vector3(0f, 1.6f, 1.8f));
            Swing(world.Player, 20f);
            Assert.Equal(30f, rock.m_hitAreas[0].m_health);
            BaseAndCraftingQoLPlugin.PrecisionMiningEnabled.Value = false;
            Swing(world.Player, 20f);
            Assert.Equal(30f, rock.m_hitAreas[0].m_health);
        }

        [Fact]
        public void HotTubNeverRaisesAnotherPlayer()
        {
            using var world = new World();
            HotTub(out Chair seat).Set(ZDOVars.s_fuel, 1f);
            Player other = World.Spawn<Player>("Player", default);
            Assert.Equal(6, ComfortReachedAtABed(other));
            Assert.True(seat.Interact(other, false, false));
            Assert.Equal(1, SE_Rested.CalculateComfortLevel(other));
        }

        [Fact]
        public void PrecisionMiningLeavesOtherSwingsAsTheyAre()
        {
            using var world = new World();
            MineRock5 rock = OreChunkAt(new Vector3(0f, 1.6f, 1.5f));
            // A swing that hits the ore itself is not doubled.
            Swing(world.Player, 20f);
            Assert.Equal(30f, rock.m_hitAreas[0].m_health);
            // Another player's swing gets no aimed hit.
            World.Spawn<SphereCollider>("wall", new Vector3(0f, 1.6f, 0.8f)).radius = 0.3f;
            Swing(World.Spawn<Player>("Player", default), 20f);
            Assert.Equal(30f, rock.m_hitAreas[0].m_health);
        }

        private static Light FlickerLight(Vector3 position)
        {
            Light light = World.Spawn<Light>("light", position);
            light.shadows = LightShadows.Soft;
            light.gameObject.AddComponent<LightFlicker>();
            return light;
        }

        private static Piece Vehicle<T>(CraftingStation station) where T : MonoBehaviour, new()
        {
            Piece piece = World.Spawn<T>(typeof(T).Name, default).gameObject.AddComponent<Piece>();
            piece.m_craftingStation = station;
            return piece;
        }

        /// <summary>A tub at the origin: a piece with a fire and a seat; returns the fire's ZDO.</summary>
        private static ZDO HotTub(out Chair seat)
        {
            ZNetView tub = World.Spawn<ZNetView>("piece_bathtub", default);
            tub.gameObject.AddComponent<Piece>().m_name = "$piece_bathtub";
            tub.gameObject.AddComponent<Fireplace>();
            seat = World.Spawn<Chair>("attach", default);
            seat.transform.SetParent(tub.transform);
            return tub.GetZDO();
        }

        /// <summary>Comfort 6 next to a bed far from the origin; the player is left standing there.</summary>
        private static int ComfortReachedAtABed(Player player)
        {
            World.Spawn<Piece>("bed", new Vector3(100f, 0f, 0f)).m_comfort = 5;
            player.transform.position = new Vector3(100f, 0f, 0f);
            return SE_Rested.CalculateComfortLevel(player);
        }

        private static MineRock5 OreChunkAt(Vector3 position)
        {
            SphereCollider chunk = World.Spawn<SphereCollider>("chunk", position);
            chunk.radius = 0.3f;
            var rock = new GameObject("rock");
            chunk.transform.SetParent(rock.transform);
            return rock.AddComponent<MineRock5>();
        }

        /// <summary>A swing from the origin along +z.</summary>
        private static void Swing(Humanoid attacker, float pickaxeDamage)
        {
            var pickaxe = new ItemDrop.ItemData();
            pickaxe.m_shared.m_damages.m_pickaxe = pickaxeDamage;
            new Attack { m_character = attacker, m_weapon = pickaxe }.DoMeleeAttack();
        }
    }
}
