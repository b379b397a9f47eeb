// Plain stand-in for the game's Marrow types (Il2CppSLZ.Marrow, .AI and .PuppetMasta), so that the
// mod's code runs here. Game.Start and Game.UnloadLevel are stand-in-only calls.
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppSLZ.Marrow
{
    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;

        /// <summary>Stand-in-only: a shot, which BoneLib reports once it has gone off.</summary>
        public void Fire() => Hooking.PostFireGun(this);
    }

    public class Hand : MonoBehaviour
    {
        public GameObject attachedObject;
    }

    public class RigManager : MonoBehaviour
    {
        public Hand leftHand;
        public Hand rightHand;
    }

    public static class Game
    {
        /// <summary>Stand-in-only: the game has started, so BoneMenu's root page is there.</summary>
        public static void Start()
        {
            if (Page.Root == null) Page.Root = new Page("Root", Color.white);
            Hooking.MarrowGameStarted();
        }

        /// <summary>Stand-in-only: the level's objects and ground are gone.</summary>
        public static void UnloadLevel()
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                Object.Destroy(go);
            }
            NavMesh.Clear();
            Hooking.LevelUnloaded();
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    using Il2CppSLZ.Marrow.PuppetMasta;

    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public BehaviourBaseNav behaviour;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class BehaviourBaseNav : MonoBehaviour
    {
        public enum MentalState
        {
            Rest,
            Roam,
            Investigate,
            Agroed
        }

        public MentalState mentalState;
        public Transform cur_target;

        public void SetMentalState(MentalState state) => mentalState = state;

        // The game's own chase: while there is a target, the agent is sent to it.
        private void Update()
        {
            NavMeshAgent agent = GetComponentInChildren<NavMeshAgent>();
            if (cur_target != null && agent != null) agent.SetDestination(cur_target.position);
        }
    }
}
