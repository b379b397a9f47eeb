using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// The hooks, the clock, the scene and Harmony are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gunshy.Tests
{
    public class GunshyTests : IDisposable
    {
        /// <summary>
        /// BehaviourBaseNav.Update, looked up once. Harmony patches it in place, so the tests can
        /// read its patch list here and call it directly with any postfix applied.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Update = AccessTools.Method(typeof(BehaviourBaseNav), "Update");
        private readonly StringWriter log = new StringWriter();
        private readonly RigManager rig;
        private readonly Gun gun;

        public GunshyTests()
        {
            // Unloads any mods the previous test left loaded and clears its objects and ground.
            // Root is then nulled, so Game.Start builds a fresh page tree.
            Dispose();
            Page.Root = null;
            // The mod logger writes to the console, so every log line ends up in log. The redirect
            // is never undone.
            Console.SetOut(log);
            // A 160 m square at height 0. An NPC standing on it is within SamplePosition's 0.5 m
            // step, so it counts as on the navmesh.
            NavMesh.Lay(new Vector3(-80f, 0f, -80f), new Vector3(80f, 0f, 80f));
            rig = new GameObject("Rig").AddComponent<RigManager>();
            rig.leftHand = new GameObject("LeftHand").AddComponent<Hand>();
            rig.rightHand = new GameObject("RightHand").AddComponent<Hand>();
            gun = new GameObject("Gun").AddComponent<Gun>();
            // Player.RightHand finds this rig through FindObjectsOfType, and GetComponentInHand
            // reaches the gun through attachedObject.
            rig.rightHand.attachedObject = gun.gameObject;
        }

        public void Dispose()
        {
            foreach (MelonMod mod in Loader.Mods.ToArray()) Loader.Unload(mod);
            Game.UnloadLevel();
        }

        private static GunshyMod Load() => (GunshyMod)Loader.Load(typeof(GunshyMod).Assembly);

        // An NPC standing x metres from the gun, chasing the player, with a ragdoll body.
        private BehaviourBaseNav Npc(float x, bool withAgent = true)
        {
            GameObject root = new GameObject("Npc");
            root.transform.position = new Vector3(x, 0f, 0f);
            AIBrain brain = root.AddComponent<AIBrain>();
            brain.behaviour = root.AddComponent<BehaviourBaseNav>();
            brain.behaviour.cur_target = rig.transform;
            // The parent setter keeps the world position, so the ragdoll stays at the origin while
            // the NPC root stands at x.
            new GameObject("Ragdoll").AddComponent<Rigidbody>().transform.parent = root.transform;
            // withAgent false gives an NPC with no NavMeshAgent, which the dump test needs.
            if (withAgent) root.AddComponent<NavMeshAgent>();
            return brain.behaviour;
        }

        private static NavMeshAgent Agent(BehaviourBaseNav npc) => npc.GetComponent<NavMeshAgent>();

        private static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 30f) Engine.Frame(1f / 30f);
        }

        /// <summary>
        /// Reads the mod's private field "panics" by reflection, cast to the non-generic
        /// IDictionary. A rename or a change of type breaks these tests.
        /// </summary>
        private static IDictionary Panics(GunshyMod mod) => (IDictionary)AccessTools.Field(typeof(GunshyMod), "panics").GetValue(mod);

        /// <summary>
        /// Counts non-overlapping matches of the literal text across all output captured since the
        /// constructor ran.
        /// </summary>
        private int Logged(string text) => Regex.Matches(log.ToString(), Regex.Escape(text)).Count;

        [Fact]
        public void LoadingCreatesThePreferencesPatchesTheUpdateAndSaysSo()
        {
            Load();

            Assert.True(GunshyMod.Enabled.Value);
            Assert.Equal(new[] { 22f, 4.5f, 6.5f }, new[] { GunshyMod.HearRadius.Value, GunshyMod.FleeSeconds.Value, GunshyMod.FleeSpeed.Value });
            Assert.Contains(Harmony.GetPatchInfo(Update).Postfixes, p => p.owner == "gunshy.flee");
            Assert.Equal(1, Logged("Gunshy loaded."));
        }

        [Fact]
        public void SettingsPageIsBuiltOnceTheGameStartsAndItsControlsSetThePreferences()
        {
            Load();
            // Root is null before the game starts, so the mod cannot add its page at load time.
            Assert.Null(Page.Root);

            Game.Start();
            // A second start must not add the page twice, and Game.Start keeps the existing Root.
            Game.Start();
            Page page = Assert.IsType<Page>(Assert.Single(Page.Root.Elements));
            Assert.Equal("Gunshy", page.Name);
            Assert.Equal(new[] { "Enabled", "Hearing radius", "Flee seconds", "Flee speed" }, page.Elements.Select(e => e.Name));

            ((FloatElement)page.Elements[3]).Press(true);
            // One up press raises flee speed from 6.5 to 7, so the step is 0.5. The next shot then
            // uses the new speed.
            Assert.Equal(7f, GunshyMod.FleeSpeed.Value);
            BehaviourBaseNav npc = Npc(4f);
            gun.Fire();
            Assert.Equal(7f, Agent(npc).speed);

            ((BoolElement)page.Elements[0]).Press();
            Assert.False(GunshyMod.Enabled.Value);
        }

        [Fact]
        public void AShotSpooksANearbyNpcAwayFromIt()
        {
            Load();
            BehaviourBaseNav npc = Npc(4f);
            Rigidbody body = npc.GetComponentInChildren<Rigidbody>();

            gun.Fire();
            // Two shots in the same instant: the NPC is spooked both times, but only one log line
            // is expected.
            gun.Fire();

            NavMeshAgent agent = Agent(npc);
            Assert.Null(npc.cur_target);
            Assert.Equal(BehaviourBaseNav.MentalState.Roam, npc.mentalState);
            Assert.Equal((6.5f, 40f, false), (agent.speed, agent.acceleration, agent.autoBraking));
            Assert.True(agent.destination.x > 10f);
            Assert.True(NavMesh.SamplePosition(agent.destination, out _, 0.01f, NavMesh.AllAreas));
            Assert.True(body.velocity.x > 2f);
            // Rapid fire logs once a second.
            Assert.Equal(1, Logged("Spooked 1 NPC."));
            // Once more than a second has passed, the next shot may log again, which gives the
            // count of 2.
            Run(1.1f);
            gun.Fire();
            Assert.Equal(2, Logged("Spooked 1 NPC."));
        }

        [Fact]
        public void AnNpcOffTheNavmeshIsDrivenOnlyOnceItIsBackOnIt()
        {
            Load();
            BehaviourBaseNav npc = Npc(4f);
            // Raised 3 m, the NPC is beyond the 0.5 m step, so isOnNavMesh is false and the flee
            // settings must wait for it.
            npc.transform.position = new Vector3(4f, 3f, 0f);
            gun.Fire();
            Run(0.5f);
            Assert.Equal(3.5f, Agent(npc).speed);

            npc.transform.position = new Vector3(4f, 0f, 0f);
            Run(0.1f);
            Assert.Equal(6.5f, Agent(npc).speed);
        }

        [Fact]
        public void ShotsLeaveAloneWhoIsOutOfRangeDeadOrThePlayerAndShotsOutOfHandOrWhileDisabled()
        {
            Load();
            // At 23 m the NPC is just past the 22 m default hearing radius.
            BehaviourBaseNav far = Npc(23f);
            BehaviourBaseNav dead = Npc(3f);
            dead.GetComponent<AIBrain>().isDead = true;
            BehaviourBaseNav own = Npc(2f);
            // An NPC under the rig counts as part of the player and is left alone.
            own.transform.parent = rig.transform;
            gun.Fire();

            // A gun that is not held by either hand spooks nobody.
            Gun dropped = new GameObject("Dropped").AddComponent<Gun>();
            BehaviourBaseNav near = Npc(4f);
            dropped.Fire();
            GunshyMod.Enabled.Value = false;
            gun.Fire();

            foreach (BehaviourBaseNav npc in new[] { far, dead, own, near })
            {
                Assert.Equal(3.5f, Agent(npc).speed);
                Assert.NotNull(npc.cur_target);
            }
            Assert.Equal(0, Logged("Spooked"));
        }

        [Fact]
        public void TheFleeOutlastsTheGamesChaseAndASecondShotReAimsAndExtendsIt()
        {
            Load();
            BehaviourBaseNav npc = Npc(4f);
            NavMeshAgent agent = Agent(npc);
            gun.Fire();
            Vector3 flee = agent.destination;

            // The NPC spots the player again: its own update chases, the postfix puts the flee back.
            npc.cur_target = rig.transform;
            // Calls the patched Update directly. The game's chase sets the destination to the rig,
            // and the postfix puts the flee destination back.
            Update.Invoke(npc, null);
            Assert.Equal(flee, agent.destination);
            npc.cur_target = null;

            // Three seconds is still within the 4.5 s flee.
            Run(3f);
            // The NPC's transform never moves here, so it is still at x 4. A shot from x 10 has to
            // send it toward negative x.
            gun.transform.position = new Vector3(10f, 0f, 0f);
            gun.Fire();
            Run(0.1f);
            Assert.True(agent.destination.x < -5f);

            Run(3f);
            // About 6.1 s after the first shot but 3 s after the second, the NPC still flees, so
            // the second shot extended the time.
            Assert.Equal(6.5f, agent.speed);
            Run(1.5f);
            // 4.5 s after the second shot every agent setting is back to the stub's defaults.
            Assert.Equal((3.5f, 8f, true, 120f, 0f), (agent.speed, agent.acceleration, agent.autoBraking, agent.angularSpeed, agent.stoppingDistance));
        }

        [Fact]
        public void AScareOfAnNpcDestroyedMidFleeIsDropped()
        {
            GunshyMod mod = Load();
            BehaviourBaseNav npc = Npc(4f);
            gun.Fire();

            // Destruction is immediate here, so the next frame already sees the NPC as null.
            UnityEngine.Object.Destroy(npc.gameObject);
            Run(0.1f);

            Assert.Empty(Panics(mod));
            Assert.Equal(0, Logged("Warning"));
        }

        [Fact]
        public void UnloadingTheLevelRestoresAgentsAndUnloadingTheModUnhooksAndUnpatches()
        {
            GunshyMod mod = Load();
            NavMeshAgent agent = Agent(Npc(4f));
            gun.Fire();

            // BoneLib's level-unload hook, here while the agent still stands.
            BoneLib.Hooking.LevelUnloaded();
            Assert.Equal((3.5f, 8f, true), (agent.speed, agent.acceleration, agent.autoBraking));
            Assert.Empty(Panics(mod));

            Loader.Unload(mod);
            Assert.Empty(Harmony.GetPatchInfo(Update).Postfixes);
            gun.Fire();
            // After unloading, the shot adds no log line, and the count stays at 1 from the first
            // shot.
            Assert.Equal(1, Logged("Spooked"));
        }

        [Fact]
        public void TheFirstScareLogsItsAgentAndAnNpcWithNoAgentGetsOneDump()
        {
            GunshyMod mod = Load();
            BehaviourBaseNav first = Npc(4f);
            gun.Fire();
            Assert.Equal(1, Logged("[DIAG] behaviour=Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav"));
            // The diagnostic lines for the first scare are expected once, with no dump while the
            // NPC has an agent.
            Assert.Equal(1, Logged("FindAgent=Npc active=True onNav=True"));
            Assert.Equal(0, Logged("DUMP START"));
            Loader.Unload(mod);

            // The captured log keeps the earlier output. Destroying the first NPC leaves only the
            // agent-less NPC for the reloaded mod.
            UnityEngine.Object.Destroy(first.gameObject);
            Load();
            Npc(4f, withAgent: false);
            gun.Fire();
            // Two shots at an NPC with no agent should still give a single dump.
            gun.Fire();
            Assert.Equal(1, Logged("FindAgent=NULL"));
            Assert.Equal(1, Logged("DUMP START"));
        }
    }
}
