// Does MelonLoader's part for the mod with the stand-ins in stubs/: loads it, starts the game, lays
// a level, fires the player's gun, runs frames until the flee is over, then unloads.
using System;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

// Load creates the mod named by the assembly's [MelonInfo], runs its OnInitializeMelon and keeps
// it in Loader's list, so each frame reaches its OnLateUpdate.
MelonMod mod = Loader.Load(typeof(Gunshy.GunshyMod).Assembly);

Game.Start();
// Game.Start has built the root page and raised the game-started hook, so the mod's page is read
// here as the root's first element.
Page page = (Page)Page.Root.Elements[0];
Console.WriteLine("Page \"" + page.Name + "\": " + string.Join(", ", page.Elements));

NavMesh.Lay(new Vector3(-60f, 0f, -60f), new Vector3(60f, 0f, 60f));
RigManager rig = new GameObject("Rig").AddComponent<RigManager>();
rig.leftHand = new GameObject("LeftHand").AddComponent<Hand>();
rig.rightHand = new GameObject("RightHand").AddComponent<Hand>();
Gun gun = new GameObject("Gun").AddComponent<Gun>();
rig.rightHand.attachedObject = gun.gameObject;
// Npc is a local function declared below. "Dead" is marked dead, and "Far" stands 40 m out, which
// is still on the ground laid above.
NavMeshAgent[] agents = { Npc("Near", 4f, false), Npc("Far", 40f, false), Npc("Dead", 5f, true) };

NavMeshAgent Npc(string name, float x, bool dead)
{
    GameObject root = new GameObject(name);
    root.transform.position = new Vector3(x, 0f, 0f);
    AIBrain brain = root.AddComponent<AIBrain>();
    brain.isDead = dead;
    brain.behaviour = root.AddComponent<BehaviourBaseNav>();
    brain.behaviour.cur_target = rig.transform;
    for (int i = 0; i < 2; i++)
    {
        new GameObject(name + " ragdoll").AddComponent<Rigidbody>().transform.parent = root.transform;
    }
    return root.AddComponent<NavMeshAgent>();
}

void Show(string when)
{
    Console.WriteLine($"t = {Time.time:F2} s, {when}:");
    foreach (NavMeshAgent agent in agents)
    {
        float distance = (agent.destination - gun.transform.position).magnitude;
        Console.WriteLine($"  {agent.name}: speed {agent.speed}, destination {distance:F1} m from the shot");
    }
}

// At about 30 frames a second.
void Run(float seconds)
{
    for (float t = 0f; t < seconds; t += 1f / 30f)
    {
        Engine.Frame(1f / 30f);
    }
}

// The rig and gun stay at the origin, so before the shot the game's chase has sent every agent
// there, the dead one too, and each shows 0.0 m.
Run(0.1f);
Show("before the shot");
gun.Fire();
Run(0.1f);
Show("just after the shot");
Run(2f);
Show("fleeing");
Run(3f);
Show("after the flee time");

// The level goes first, so the mod is still loaded when BoneLib's level-unload hook is raised.
Game.UnloadLevel();
Loader.Unload(mod);
Console.WriteLine("Level and mod unloaded.");
