// Plain stand-in for Unity's navigation (UnityEngine.AI), so that the mod's code runs here. The
// walkable ground is flat rectangles, laid by NavMesh.Lay, a stand-in-only call.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static readonly List<(Vector3 min, Vector3 max)> ground = new List<(Vector3, Vector3)>();

        /// <summary>Stand-in-only: lays walkable ground between two corners, at the height of the first.</summary>
        public static void Lay(Vector3 min, Vector3 max) => ground.Add((min, max));

        internal static void Clear() => ground.Clear();

        // The nearest point of the walkable ground within maxDistance. There is one area, so the
        // mask is not read.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            bool found = false;
            float bestSqr = maxDistance * maxDistance;
            foreach ((Vector3 min, Vector3 max) in ground)
            {
                Vector3 point = new Vector3(Math.Clamp(sourcePosition.x, min.x, max.x), min.y,
                    Math.Clamp(sourcePosition.z, min.z, max.z));
                float distSqr = (point - sourcePosition).sqrMagnitude;
                if (distSqr <= bestSqr)
                {
                    bestSqr = distSqr;
                    hit.position = point;
                    found = true;
                }
            }
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public bool autoBraking = true;
        public float stoppingDistance;

        public Vector3 destination { get; private set; }

        // On the navmesh when walkable ground lies within a short step of the agent.
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 0.5f, NavMesh.AllAreas);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            return true;
        }
    }
}
