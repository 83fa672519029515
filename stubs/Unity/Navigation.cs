// Stand-in for Unity's navigation (UnityEngine.AI.NavMesh, Unity.AI.Navigation.NavMeshModifier):
// SamplePosition finds the nearest point on the tops of the scene's solid, static box colliders.
using System.Linq;
using UnityEngine;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly string[] Areas = { "Walkable", "Not Walkable", "Jump" };
        public static int GetAreaFromName(string areaName) => System.Array.IndexOf(Areas, areaName);
        /// <summary>
        /// The areaMask argument is ignored in this stub, unlike Unity, where only points on areas
        /// in the mask count.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.InstanceID)
                .Where(b => b.Live && !b.isTrigger && !b.attachedRigidbody && Walkable(b)))
            {
                Bounds b = box.bounds;
                var top = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float distance = (top - sourcePosition).magnitude;
                if (distance <= maxDistance && distance < hit.distance)
                    hit = new NavMeshHit { position = top, distance = distance, hit = true };
            }
            return hit.hit;
        }
        private static bool Walkable(Component c)
        {
            var modifier = c.GetComponentInParent<Unity.AI.Navigation.NavMeshModifier>(true);
            // A modifier on a parent applies here even when its applyToChildren is false, which
            // Unity honours.
            return !modifier || !modifier.overrideArea || modifier.area != GetAreaFromName("Not Walkable");
        }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshModifier : MonoBehaviour
    {
        public bool applyToChildren = true;
        public bool overrideArea;
        public int area;
    }
}
