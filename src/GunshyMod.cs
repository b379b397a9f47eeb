/*
 * Makes NPCs near a shot fired from a gun in either of the player's hands run away for a while.
 * Each shot finds every living AI brain within the hearing radius and starts a flee for its nav
 * behaviour, or extends one already running. Flee state sits in a dictionary keyed by the
 * behaviour's instance ID. Scare adds or refreshes entries, OnLateUpdate drives live ones every
 * frame and restores and removes expired ones, and a Harmony postfix on the behaviour's update
 * sends the destination again after the game's own update. The agent is found by reflection and a
 * component search, the NPC's mental state is set to a roam value, and its target fields are
 * cleared. Level unload and deinitialisation restore every entry and empty the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

[assembly: MelonInfo(typeof(Gunshy.GunshyMod), "Gunshy", "1.0.0", null)]

namespace Gunshy
{
    /// <summary>
    /// Makes NPCs spook when you shoot. Hearing a gunshot, they break whatever
    /// they were doing and bolt away from where it came from for a few seconds.
    ///
    /// Movement goes through the NavMeshAgent: while fleeing, speed and
    /// acceleration are raised and braking is turned off; the original values
    /// are restored when the scare ends.
    /// </summary>
    public class GunshyMod : MelonMod
    {
        /// <summary>
        /// The preference entries are null until OnInitializeMelon creates them, which is why
        /// OnGunFired checks Enabled for null before reading it.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        /// <summary>
        /// In metres. OnGunFired compares it squared with the squared distance from muzzle to
        /// brain, so the default 22 gives a limit of 484.
        /// </summary>
        internal static MelonPreferences_Entry<float> HearRadius;
        /// <summary>
        /// Added to Time.time on each scare. A second shot therefore starts the full window again
        /// rather than adding to the time left.
        /// </summary>
        internal static MelonPreferences_Entry<float> FleeSeconds;
        /// <summary>
        /// Written to agent.speed on every ApplyDestination call while a flee lasts, so a menu
        /// change takes effect on NPCs already running.
        /// </summary>
        internal static MelonPreferences_Entry<float> FleeSpeed;

        private HarmonyLib.Harmony harmony;
        /// <summary>
        /// The delegates are kept in fields so that OnDeinitializeMelon can unsubscribe the same
        /// instances it subscribed.
        /// </summary>
        private Action<Gun> gunHandler;
        private Action unloadHandler;
        /// <summary>
        /// Time.time before which the spooked-count message is held back, so it appears at most
        /// once a second.
        /// </summary>
        private float nextLogTime;
        // A failed drive is logged once instead of staying silent.
        private bool loggedDriveError;
        /// <summary>
        /// Live flee records keyed by the behaviour's GetInstanceID(). Scare, OnLateUpdate,
        /// RepathPostfix and ClearPanics all share it. An entry stays until OnLateUpdate finds it
        /// expired or its behaviour gone, or until ClearPanics runs.
        /// </summary>
        private readonly Dictionary<int, Panic> panics = new Dictionary<int, Panic>();

        /// <summary>
        /// CreateMenu is called both at init and on game start, so this flag stops it from adding a
        /// second page.
        /// </summary>
        private bool menuReady;

        // The re-aim postfix is static, so it reaches the mod through this
        // instance.
        private static GunshyMod current;

        // Runs after the game's own behaviour update and re-applies the flee
        // destination so that update does not override it.
        public static void RepathPostfix(BehaviourBaseNav __instance)
        {
            GunshyMod mod = current;
            if (mod != null && !mod.diagPatchLogged)
            {
                mod.diagPatchLogged = true;
                mod.LoggerInstance.Msg("[Gunshy][DIAG] RepathPostfix fired - Harmony patch is live.");
            }

            if (mod == null || __instance == null)
            {
                return;
            }

            // Harmony runs this after every patched update of every nav behaviour, so most calls
            // stop at this lookup.
            int key = __instance.GetInstanceID();
            if (!mod.panics.TryGetValue(key, out Panic panic))
            {
                return;
            }

            // An expired entry is only skipped here. OnLateUpdate restores and removes it.
            if (Time.time >= panic.until)
            {
                return;
            }
            // Sends the last picked point again without picking a new one, so only Drive sets the
            // 0.4 s repath timing.
            mod.ApplyDestination(panic);
        }
        /// <summary>
        /// Each diagnostic flag lets its message print once for the life of the mod.
        /// </summary>
        private bool diagScareLogged;
        private bool diagAgentLogged;
        private bool diagPatchLogged;
        private bool diagSetDestLogged;
        private bool diagDumpLogged;

        public override void OnInitializeMelon()
        {
            // The entries are created before anything reads them. CreateMenu, called below, reads
            // their Value for the starting positions.
            MelonPreferences_Category category = MelonPreferences.CreateCategory("Gunshy");
            Enabled = category.CreateEntry("Enabled", true, "Enabled");
            HearRadius = category.CreateEntry("HearRadius", 22f, "Hearing radius (m)");
            FleeSeconds = category.CreateEntry("FleeSeconds", 4.5f, "Flee time (s)");
            FleeSpeed = category.CreateEntry("FleeSpeed", 6.5f, "Flee speed");

            gunHandler = OnGunFired;
            unloadHandler = ClearPanics;
            Hooking.OnPostFireGun += gunHandler;
            Hooking.OnLevelUnloaded += unloadHandler;
            // Page.Root may not exist yet at init. Whichever comes first, this event or the direct
            // call below, builds the menu when the root is there.
            Hooking.OnMarrowGameStarted += CreateMenu;
            // Set before the patch goes in, so the static postfix has an instance as soon as it
            // can fire.
            current = this;

            // The ID lets UnpatchSelf in OnDeinitializeMelon remove only this mod's patches.
            harmony = new HarmonyLib.Harmony("gunshy.flee");
            TryPatchDriver();
            CreateMenu();

            LoggerInstance.Msg("Gunshy loaded. Your gunshots make nearby NPCs run.");
        }

        public override void OnDeinitializeMelon()
        {
            // Unhooking, unpatching and then ClearPanics leaves no agent at flee speed once the
            // mod is gone.
            if (gunHandler != null) Hooking.OnPostFireGun -= gunHandler;
            if (unloadHandler != null) Hooking.OnLevelUnloaded -= unloadHandler;
            Hooking.OnMarrowGameStarted -= CreateMenu;

            if (harmony != null) harmony.UnpatchSelf();
            ClearPanics();
        }

        public override void OnLateUpdate()
        {
            if (panics.Count == 0)
            {
                return;
            }

            float now = Time.time;
            // Finished keys are collected and removed after the loop, because removing from a
            // Dictionary inside its foreach invalidates the enumerator.
            List<int> done = null;
            foreach (KeyValuePair<int, Panic> kvp in panics)
            {
                Panic panic = kvp.Value;

                // Unity's null check is also true for a destroyed behaviour, so its entry is
                // dropped. Restore still puts back values on the agent if that exists.
                if (panic.behaviour == null || now >= panic.until)
                {
                    Restore(panic);
                    if (done == null) done = new List<int>();
                    done.Add(kvp.Key);
                    continue;
                }

                // Runs every frame whether or not the Harmony patch went in, so the flee works
                // without the postfix.
                Drive(panic, now);
            }

            if (done != null)
            {
                for (int i = 0; i < done.Count; i++)
                {
                    panics.Remove(done[i]);
                }
            }
        }

        private void CreateMenu()
        {
            if (menuReady || Page.Root == null)
            {
                return;
            }
            menuReady = true;

            // The three numbers after each current value are the step, minimum and maximum.
            // Hearing radius, for example, moves in 1 m steps from 4 to 60.
            Page page = Page.Root.CreatePage("Gunshy", new Color(0.84f, 1f, 0.25f));
            page.CreateBool("Enabled", Color.white, Enabled.Value, value => Enabled.Value = value);
            page.CreateFloat("Hearing radius", Color.white, HearRadius.Value, 1f, 4f, 60f,
                value => HearRadius.Value = value);
            page.CreateFloat("Flee seconds", Color.white, FleeSeconds.Value, 0.5f, 1f, 12f,
                value => FleeSeconds.Value = value);
            page.CreateFloat("Flee speed", Color.white, FleeSpeed.Value, 0.5f, 2f, 12f,
                value => FleeSpeed.Value = value);
        }

        // Patches the behaviour's own update so the flee destination is
        // re-applied after it runs. Without a patch, LateUpdate still drives
        // the flee.
        private void TryPatchDriver()
        {
            // Tries three names in this order and patches only the first that exists.
            MethodInfo method = AccessTools.Method(typeof(BehaviourBaseNav), "Update")
                ?? AccessTools.Method(typeof(BehaviourBaseNav), "OnUpdate")
                ?? AccessTools.Method(typeof(BehaviourBaseNav), "FixedUpdate");

            if (method == null)
            {
                LoggerInstance.Msg("No behaviour update to patch. LateUpdate still drives the flee.");
                return;
            }

            LoggerInstance.Msg("[Gunshy][DIAG] Patching " + method.DeclaringType.Name + "." + method.Name);
            // Harmony passes the patched behaviour to the postfix through the parameter named
            // __instance.
            harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(GunshyMod), nameof(RepathPostfix)));
        }

        private void OnGunFired(Gun gun)
        {
            if (Enabled == null || !Enabled.Value) return;
            // Only a gun found in one of the player's hands counts, so shots from NPC weapons
            // spook no one.
            if (!IsPlayerGun(gun)) return;

            // The threat point is the muzzle. The gun's own position is used when it has no fire
            // point.
            Vector3 shot = gun.firePointTransform != null
                ? gun.firePointTransform.position
                : gun.transform.position;

            // Every AIBrain in the scene is searched on each qualifying shot.
            AIBrain[] brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
            if (brains == null) return;

            float radius = HearRadius.Value;
            float radiusSqr = radius * radius;
            int spooked = 0;

            for (int i = 0; i < brains.Length; i++)
            {
                AIBrain brain = brains[i];
                if (brain == null) continue;

                bool gone;
                // If reading isDead throws, the brain counts as alive and is still checked.
                try { gone = brain.isDead; } catch { gone = false; }
                if (gone) continue;

                // Skips brains inside the player's own rig hierarchy.
                if (Player.RigManager != null
                    && brain.transform.IsChildOf(Player.RigManager.transform))
                {
                    continue;
                }

                BehaviourBaseNav behaviour = brain.behaviour;
                if (behaviour == null) continue;

                // Full 3D squared distance, height included. With a 22 m radius, an NPC offset
                // (10, 0, 20) from the muzzle gives 100 + 400 = 500 > 484 and is skipped.
                if ((brain.transform.position - shot).sqrMagnitude > radiusSqr) continue;

                Scare(behaviour, brain, shot);
                spooked++;
            }

            // Counts all NPCs scared by this shot, whether each was new or already fleeing.
            if (spooked > 0 && Time.time >= nextLogTime)
            {
                nextLogTime = Time.time + 1f;
                LoggerInstance.Msg($"Spooked {spooked} NPC{(spooked == 1 ? "" : "s")}.");
            }
        }

        // ---------------------------------------------------------------
        // The fright
        // ---------------------------------------------------------------

        private void Scare(BehaviourBaseNav behaviour, AIBrain brain, Vector3 shot)
        {
            // Runs once per mod lifetime, on the first scare. It looks up the agent an extra time
            // just for the log, and dumps member lists if none is found.
            if (!diagScareLogged)
            {
                diagScareLogged = true;
                NavMeshAgent probe = FindAgent(behaviour, brain);
                LoggerInstance.Msg("[Gunshy][DIAG] behaviour=" + behaviour.GetType().FullName);
                LoggerInstance.Msg("[Gunshy][DIAG] FindAgent=" + (probe == null ? "NULL"
                    : probe.name + " active=" + probe.isActiveAndEnabled + " onNav=" + probe.isOnNavMesh));
                if (probe == null) DumpBehaviourDiagnostics(behaviour, brain);
            }

            // The same key RepathPostfix uses, so the patch and this dictionary agree on which
            // behaviour is fleeing.
            int key = behaviour.GetInstanceID();
            float until = Time.time + FleeSeconds.Value;

            // First shot heard by this behaviour: record the agent's settings, break its current
            // activity and start running.
            if (!panics.TryGetValue(key, out Panic panic))
            {
                NavMeshAgent agent = FindAgent(behaviour, brain);

                // The fixed fallback values for a missing agent are never written anywhere.
                // Restore skips a null agent, and a later scare that finds the agent overwrites
                // them with its real values.
                panic = new Panic
                {
                    behaviour = behaviour,
                    agent = agent,
                    originalSpeed = agent != null ? agent.speed : 3.5f,
                    originalAccel = agent != null ? agent.acceleration : 8f,
                    originalBraking = agent == null || agent.autoBraking,
                    originalAngular = agent != null ? agent.angularSpeed : 120f,
                    originalStopping = agent != null ? agent.stoppingDistance : 0f,
                    awayFrom = shot,
                    until = until,
                    // Force the first destination straight away.
                    repathAt = 0f,
                    dest = behaviour.transform.position
                };
                // Stored before the first drive, so the patched update picks the entry up from its
                // next call.
                panics[key] = panic;

                // Targets are cleared and the state is set to roam before the first destination is
                // sent, so the behaviour is not still chasing when the agent turns.
                DropTarget(behaviour);
                PushRoam(behaviour);
                // The one-off shove uses a strength of 2.1 along the flat direction away from the
                // shot. Repeat scares skip it.
                Shove(behaviour, behaviour.transform.position - shot, 2.1f);

                Drive(panic, Time.time);
                return;
            }

            // Second shot while already running: no fresh shove, just extend
            // the flee and re-aim away from the latest shot.
            panic.until = until;
            panic.awayFrom = shot;
            // Zero makes Drive pick a new flee point at once instead of waiting out the 0.4 s
            // timer.
            panic.repathAt = 0f;
            // The original speed, acceleration, braking, turn rate and stopping distance are read
            // only when the agent is first found. After ApplyDestination has changed them,
            // re-reading would save the flee values as the originals.
            if (panic.agent == null)
            {
                panic.agent = FindAgent(behaviour, brain);
                if (panic.agent != null)
                {
                    panic.originalSpeed = panic.agent.speed;
                    panic.originalAccel = panic.agent.acceleration;
                    panic.originalBraking = panic.agent.autoBraking;
                    panic.originalAngular = panic.agent.angularSpeed;
                    panic.originalStopping = panic.agent.stoppingDistance;
                }
            }

            // Driven straight away so the new direction takes effect on this shot, not on the next
            // frame.
            Drive(panic, Time.time);
        }

        // Called every LateUpdate for as long as the scare lasts. Re-picks the
        // flee point every 0.4 s.
        private void Drive(Panic panic, float now)
        {
            // The roam state is written on every call, not only at the start, so any state the
            // game sets during the flee is overwritten.
            PushRoam(panic.behaviour);

            // A point picked at t = 5.0 sets repathAt to 5.4, and until then every frame sends the
            // same dest again.
            if (now >= panic.repathAt)
            {
                panic.dest = PickFleePoint(panic.behaviour.transform.position, panic.awayFrom);
                panic.repathAt = now + 0.4f;
            }

            ApplyDestination(panic);
        }

        private void ApplyDestination(Panic panic)
        {
            // Shared by Drive and RepathPostfix. It only writes to the agent and never picks a
            // point.
            NavMeshAgent agent = panic.agent;
            if (agent == null)
            {
                if (!diagAgentLogged)
                {
                    diagAgentLogged = true;
                    LoggerInstance.Msg("[Gunshy][DIAG] ApplyDestination: agent is NULL.");
                }
                return;
            }

            if (!diagAgentLogged)
            {
                diagAgentLogged = true;
                LoggerInstance.Msg("[Gunshy][DIAG] agent=" + agent.name + " active=" + agent.isActiveAndEnabled
                    + " onNav=" + agent.isOnNavMesh + " speed=" + agent.speed);
            }

            try
            {
                // Agents that are disabled or off the navmesh are skipped on this call, flee
                // settings included. The check runs again on each call, so an agent that later
                // reaches the mesh is driven then.
                if (!agent.isActiveAndEnabled || !agent.isOnNavMesh)
                {
                    return;
                }

                // Flee settings: speed from the preference, acceleration 40 and a turn rate of 720
                // degrees per second, for sharp starts and turns.
                agent.speed = FleeSpeed.Value;
                agent.acceleration = 40f;
                agent.angularSpeed = 720f;

                // Follow the new path without slowing down at its end.
                agent.autoBraking = false;
                agent.stoppingDistance = 0.4f;

                // A false return means no path request was made. It is logged only the first time.
                if (!agent.SetDestination(panic.dest) && !diagSetDestLogged)
                {
                    diagSetDestLogged = true;
                    LoggerInstance.Msg("[Gunshy][DIAG] SetDestination returned FALSE.");
                }
            }
            catch (Exception ex)
            {
                // Only the first exception is logged. Later ones are swallowed so a broken agent
                // cannot flood the log every frame.
                if (loggedDriveError) return;
                loggedDriveError = true;
                LoggerInstance.Warning("Could not drive a fleeing agent: " + ex.Message);
            }
        }

        // A random point on the navmesh 10 to 16 m away, in a cone turned away
        // from the shot. Each candidate is snapped to the navmesh before it is
        // trusted; if none is found, the NPC's own position is returned.
        private static Vector3 PickFleePoint(Vector3 from, Vector3 threat)
        {
            Vector3 away = from - threat;
            // Flattened so the cone lies in the ground plane whatever the height difference to the
            // muzzle.
            away.y = 0f;

            // Shot from more or less on top of the NPC: pick a random way.
            if (away.sqrMagnitude < 0.04f)
            {
                away = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f,
                                   UnityEngine.Random.Range(-1f, 1f));
            }
            away.Normalize();

            // One distance is drawn per call and shared by all nine candidates.
            float distance = UnityEngine.Random.Range(10f, 16f);
            Vector3 best = from;
            // Starting at -1 lets the first hit win even with a slightly negative score. If no
            // sample hits, the NPC's current position comes back.
            float bestScore = -1f;

            // Angle around and keep the one that got furthest from the shooter.
            for (int i = 0; i < 9; i++)
            {
                float sign = i % 2 == 0 ? 1f : -1f;
                // The candidates swing out alternately: 0, -15, +15, -30, +30, -45, +45, -60, +60
                // degrees, so the whole cone spans 120 degrees.
                float yaw = i == 0 ? 0f : sign * 15f * ((i + 1) / 2);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * away;

                // Looks for the nearest navmesh point within 7 m of the ideal point. Candidates
                // with none are dropped.
                if (NavMesh.SamplePosition(from + dir * distance, out NavMeshHit hit, 7f, NavMesh.AllAreas))
                {
                    // The score is the distance gained along the away direction. With away = (1,
                    // 0, 0), a hit 12 m ahead and 3 m to the side scores 12.
                    float score = Vector3.Dot(hit.position - from, away);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = hit.position;
                    }
                }
            }

            return best;
        }

        // ---------------------------------------------------------------
        // NavMesh access
        // ---------------------------------------------------------------

        // Where the nav script keeps its agent varies, so look it up at run
        // time instead of guessing a field name.
        private static NavMeshAgent FindAgent(BehaviourBaseNav behaviour, AIBrain brain)
        {
            if (behaviour == null) return null;

            // The search order is agent-typed members of the behaviour, then of the brain, then
            // components on the behaviour's object, then on its children, then up its parents.
            NavMeshAgent a = TryGetAgentMember(behaviour);
            if (a != null)
            {
                return a;
            }

            if (brain != null)
            {
                a = TryGetAgentMember(brain);
                if (a != null) return a;
            }

            try
            {
                a = behaviour.GetComponent<NavMeshAgent>();
                if (a != null) return a;
            }
            catch { }

            try
            {
                // The true argument includes inactive children. The next block repeats the search
                // without it.
                a = behaviour.GetComponentInChildren<NavMeshAgent>(true);
                if (a != null) return a;
            }
            catch { }

            try
            {
                a = behaviour.GetComponentInChildren<NavMeshAgent>();
                if (a != null) return a;
            }
            catch { }

            try
            {
                Transform t = behaviour.transform;
                // Climbs through each parent, checking it and its whole subtree including inactive
                // objects, so each step searches a larger part of the hierarchy until the root.
                while (t != null)
                {
                    a = t.GetComponent<NavMeshAgent>();
                    if (a != null) return a;
                    try
                    {
                        a = t.GetComponentInChildren<NavMeshAgent>(true);
                        if (a != null) return a;
                    }
                    catch { }
                    t = t.parent;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the first non-null member whose declared type is NavMeshAgent or derives from
        /// it. Members whose read throws are skipped.
        /// </summary>
        private static NavMeshAgent TryGetAgentMember(object obj)
        {
            if (obj == null) return null;

            Type t = obj.GetType();
            // Walks from the runtime type through at most seven base classes and stops before
            // object. For each class, fields are checked before properties.
            for (int depth = 0; t != null && t != typeof(object) && depth < 8; t = t.BaseType, depth++)
            {
                try
                {
                    FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (!typeof(NavMeshAgent).IsAssignableFrom(fields[i].FieldType))
                        {
                            continue;
                        }
                        try
                        {
                            NavMeshAgent found = fields[i].GetValue(obj) as NavMeshAgent;
                            if (found != null) return found;
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < props.Length; i++)
                    {
                        if (!typeof(NavMeshAgent).IsAssignableFrom(props[i].PropertyType))
                        {
                            continue;
                        }
                        try
                        {
                            NavMeshAgent found = props[i].GetValue(obj, null) as NavMeshAgent;
                            if (found != null) return found;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return null;
        }

        // ---------------------------------------------------------------
        // One-off scene dump, logged at the point of the shot
        // ---------------------------------------------------------------

        private void DumpBehaviourDiagnostics(BehaviourBaseNav behaviour, AIBrain brain)
        {
            // Runs at most once, and only when the first scare found no agent. It lists the
            // members of the behaviour and brain types, then up to 25 scene agents with their
            // hierarchy paths.
            if (diagDumpLogged) return;
            diagDumpLogged = true;

            LoggerInstance.Msg("[Gunshy][DIAG] ========= DUMP START =========");

            LoggerInstance.Msg("[Gunshy][DIAG] === BehaviourBaseNav members ===");
            DumpTypeMembers(behaviour.GetType());

            if (brain != null)
            {
                LoggerInstance.Msg("[Gunshy][DIAG] === AIBrain members ===");
                DumpTypeMembers(brain.GetType());
            }

            LoggerInstance.Msg("[Gunshy][DIAG] === Scene NavMeshAgents ===");
            try
            {
                NavMeshAgent[] all = UnityEngine.Object.FindObjectsOfType<NavMeshAgent>();
                LoggerInstance.Msg("[Gunshy][DIAG] count=" + (all == null ? 0 : all.Length));
                if (all != null)
                {
                    int shown = 0;
                    for (int i = 0; i < all.Length; i++)
                    {
                        NavMeshAgent a = all[i];
                        if (a == null) continue;
                        LoggerInstance.Msg("[Gunshy][DIAG]   " + SafePath(a.transform)
                            + "  enabled=" + a.enabled + " onNav=" + a.isOnNavMesh);
                        shown++;
                        if (shown >= 25)
                        {
                            LoggerInstance.Msg("[Gunshy][DIAG]   ...(more omitted)");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Msg("[Gunshy][DIAG] scene scan failed: " + ex.Message);
            }

            LoggerInstance.Msg("[Gunshy][DIAG] ========= DUMP END =========");
        }

        private void DumpTypeMembers(Type t)
        {
            // Logs at most six classes in the inheritance chain, starting with the runtime type.
            for (int depth = 0; t != null && t != typeof(object) && depth < 6; t = t.BaseType, depth++)
            {
                LoggerInstance.Msg("[Gunshy][DIAG] " + t.FullName);

                try
                {
                    FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo f = fields[i];
                        // Names containing "agent" or "nav", in any case, are marked with ** to
                        // make likely agent holders easy to spot in the dump.
                        bool hit = f.Name.IndexOf("agent", StringComparison.OrdinalIgnoreCase) >= 0
                            || f.Name.IndexOf("nav", StringComparison.OrdinalIgnoreCase) >= 0;
                        LoggerInstance.Msg("[Gunshy][DIAG]   " + (hit ? "** " : "   ")
                            + "F " + f.FieldType.Name + " " + f.Name);
                    }
                }
                catch (Exception ex)
                {
                    LoggerInstance.Msg("[Gunshy][DIAG]   (fields error: " + ex.GetType().Name + ")");
                }

                try
                {
                    PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < props.Length; i++)
                    {
                        PropertyInfo p = props[i];
                        bool hit = p.Name.IndexOf("agent", StringComparison.OrdinalIgnoreCase) >= 0
                            || p.Name.IndexOf("nav", StringComparison.OrdinalIgnoreCase) >= 0;
                        LoggerInstance.Msg("[Gunshy][DIAG]   " + (hit ? "** " : "   ")
                            + "P " + p.PropertyType.Name + " " + p.Name);
                    }
                }
                catch (Exception ex)
                {
                    LoggerInstance.Msg("[Gunshy][DIAG]   (props error: " + ex.GetType().Name + ")");
                }
            }
        }

        private static string SafePath(Transform t)
        {
            if (t == null) return "<null>";
            // The path holds at most seven names, the object and six ancestors. Deeper hierarchies
            // lose their topmost parents.
            string path = t.name;
            for (int guard = 0; t.parent != null && guard < 6; guard++)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        // ---------------------------------------------------------------
        // Behaviour plumbing
        // ---------------------------------------------------------------

        private static void PushRoam(BehaviourBaseNav behaviour)
        {
            if (behaviour == null) return;

            try
            {
                // Prefer the game's own mental state setter; only fall back to
                // writing the field when no usable setter exists.
                MethodInfo set = AccessTools.Method(behaviour.GetType(), "SetMentalState")
                    ?? AccessTools.Method(typeof(BehaviourBaseNav), "SetMentalState");
                // A setter with the wrong signature returns false here and falls through to the
                // field write. A setter that throws lands in the catch below, which skips the
                // field write as well.
                if (set != null && TryInvokeState(set, behaviour))
                {
                    return;
                }

                // The field is written only when it is an enum, so FindRoam can pick a member from
                // its names.
                FieldInfo field = AccessTools.Field(behaviour.GetType(), "mentalState")
                    ?? AccessTools.Field(typeof(BehaviourBaseNav), "mentalState");
                if (field == null || !field.FieldType.IsEnum)
                {
                    return;
                }

                object roam = FindRoam(field.FieldType);
                if (roam == null) return;

                // Skips the write when the field already holds the roam value.
                if (!roam.Equals(field.GetValue(behaviour)))
                {
                    field.SetValue(behaviour, roam);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts only a method with exactly one enum parameter. It returns true as soon as Invoke
        /// completes, and any exception goes up to the caller.
        /// </summary>
        private static bool TryInvokeState(MethodInfo method, BehaviourBaseNav behaviour)
        {
            ParameterInfo[] pars = method.GetParameters();
            if (pars.Length != 1 || !pars[0].ParameterType.IsEnum)
            {
                return false;
            }

            object roam = FindRoam(pars[0].ParameterType);
            if (roam == null) return false;

            method.Invoke(behaviour, new object[] { roam });
            return true;
        }

        private static object FindRoam(Type enumType)
        {
            // An exact match, ignoring case, wins first. Otherwise the first name containing
            // "Roam" in Enum.GetNames order is used, and null means the enum has no such value.
            string[] names = Enum.GetNames(enumType);

            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].Equals("Roam", StringComparison.OrdinalIgnoreCase))
                {
                    return Enum.Parse(enumType, names[i]);
                }
            }

            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].IndexOf("Roam", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Enum.Parse(enumType, names[i]);
                }
            }

            return null;
        }

        /// <summary>
        /// Each name is looked up on the runtime type, then on BehaviourBaseNav. Names found on
        /// neither are skipped.
        /// </summary>
        private static readonly string[] TargetFields =
        {
            "cur_target", "targetTriggerRef", "targetProxy", "_target", "enemyTarget"
        };

        private static void DropTarget(BehaviourBaseNav behaviour)
        {
            for (int i = 0; i < TargetFields.Length; i++)
            {
                FieldInfo field = AccessTools.Field(behaviour.GetType(), TargetFields[i])
                    ?? AccessTools.Field(typeof(BehaviourBaseNav), TargetFields[i]);
                if (field == null) continue;
                // Each field is cleared on its own, so one failed write does not stop the others.
                try { field.SetValue(behaviour, null); } catch { }
            }
        }

        // AddForce needs a rigid body, and the ragdoll's rigid bodies sit on
        // child objects, not on the root.
        private static void Shove(BehaviourBaseNav behaviour, Vector3 away, float strength)
        {
            away.y = 0f;
            // Below about 0.03 m of horizontal offset there is no direction worth using, so no
            // shove is applied.
            if (away.sqrMagnitude < 0.001f) return;
            away.Normalize();

            // GetComponentsInChildren also returns bodies on the behaviour's own object.
            Rigidbody[] bodies = behaviour.GetComponentsInChildren<Rigidbody>();
            if (bodies == null) return;

            int done = 0;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || body.isKinematic) continue;
                body.AddForce(away * strength, ForceMode.Impulse);
                // At most eight non-kinematic bodies each get the same impulse, so the total push
                // grows with the number of bodies up to eight.
                if (++done >= 8) break;
            }
        }

        private static void Restore(Panic panic)
        {
            // Without an agent nothing was changed, so nothing is put back.
            NavMeshAgent agent = panic.agent;
            if (agent == null) return;

            try
            {
                agent.speed = panic.originalSpeed;
                agent.acceleration = panic.originalAccel;
                agent.autoBraking = panic.originalBraking;
                agent.angularSpeed = panic.originalAngular;
                agent.stoppingDistance = panic.originalStopping;
            }
            catch { }
        }

        private void ClearPanics()
        {
            // Used on level unload and at deinit: every agent gets its saved settings back before
            // the dictionary is emptied.
            foreach (KeyValuePair<int, Panic> kvp in panics)
            {
                Restore(kvp.Value);
            }
            panics.Clear();
        }

        private static bool IsPlayerGun(Gun gun)
        {
            // Compares instance IDs with the gun in each hand. False when the hands do not exist
            // yet.
            if (gun == null || !Player.HandsExist) return false;

            Gun left = Player.GetComponentInHand<Gun>(Player.LeftHand);
            if (left != null && left.GetInstanceID() == gun.GetInstanceID()) return true;

            Gun right = Player.GetComponentInHand<Gun>(Player.RightHand);
            return right != null && right.GetInstanceID() == gun.GetInstanceID();
        }

        /// <summary>
        /// Panic is a class, so changes made through the reference from TryGetValue update the
        /// stored entry without writing it back.
        /// </summary>
        private sealed class Panic
        {
            public BehaviourBaseNav behaviour;
            public NavMeshAgent agent;
            public float originalSpeed;
            public float originalAccel;
            public bool originalBraking;
            public float originalAngular;
            public float originalStopping;
            /// <summary>
            /// awayFrom is the latest shot position, until is the Time.time at which the flee ends,
            /// and repathAt is when Drive next picks a destination.
            /// </summary>
            public Vector3 awayFrom;
            public Vector3 dest;
            public float until;
            public float repathAt;
        }
    }
}
