/*
 * Finds floor spots for placing objects. Points keeps only path points in rooms, leaving out
 * truck, extraction and module-connect points, and TryGetPosition snaps one to the NavMesh.
 * TryFindLanding searches outward from an anchor and tests each candidate with TryLandingAt, which
 * needs flat static floor, a NavMesh or truck-room check, eight level supports and an empty
 * capsule above. TryFindTruckLanding runs that search from the truck's safety spawn, then from
 * each SpawnPoint, and returns the first success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace InfinityStones;

// Every placement starts from the generator's path points. Each chosen point
// contributes the nearest NavMesh surface point.
internal static class MissionFloor
{
    internal static IEnumerable<LevelPoint> Points(LevelGenerator level)
    {
        // Unity's implicit bool drops destroyed or missing points and rooms before their fields
        // are read.
        return level.LevelPathPoints.Where(point => point &&
            !point.Truck && !point.ModuleConnect && point.Room &&
            !point.Room.Truck && !point.Room.Extraction);
    }

    internal static bool TryGetPosition(LevelPoint point, out Vector3 position)
    {
        bool hasSurface = NavMesh.SamplePosition(point.transform.position,
            out NavMeshHit hit, 0.75f, NavMesh.AllAreas);
        // The position is written even when sampling fails, so callers must check the return
        // value.
        position = hit.position;
        return hasSurface;
    }

    internal static bool TryFindLanding(Vector3 anchor, bool inTruck, out Vector3 floor)
    {
        if (TryLandingAt(anchor, inTruck, out floor)) return true;
        // Rings of 0.6, 1.2, 1.8 and so on up to radius 3, eight directions each, so nearer spots
        // win.
        for (float ring = 0.6f; ring <= 3f; ring += 0.6f)
            foreach (Vector3 direction in Directions)
                if (TryLandingAt(anchor + direction * ring, inTruck, out floor))
                    return true;
        return false;
    }

    internal static bool TryFindTruckLanding(out Vector3 floor)
    {
        TruckSafetySpawnPoint center = TruckSafetySpawnPoint.instance;
        if (center && TryFindLanding(center.transform.position - Vector3.up * 0.75f, true, out floor))
            return true;
        foreach (SpawnPoint point in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
            if (TryFindLanding(point.transform.position, true, out floor)) return true;
        floor = default;
        return false;
    }

    private static readonly Vector3[] Directions =
    {
        Vector3.right, Vector3.left, Vector3.forward, Vector3.back,
        new Vector3(.707f, 0f, .707f), new Vector3(-.707f, 0f, .707f),
        new Vector3(.707f, 0f, -.707f), new Vector3(-.707f, 0f, -.707f)
    };

    private static bool TryLandingAt(Vector3 candidate, bool inTruck, out Vector3 floor)
    {
        floor = default;
        int navigation = LayerMask.GetMask("Default", "PlayerOnlyCollision");
        // The ray starts 0.65 above the candidate and runs 1.55, so it finds floors from 0.65
        // above to 0.9 below it.
        if (!Physics.Raycast(candidate + Vector3.up * .65f, Vector3.down, out RaycastHit floorHit,
                1.55f, navigation, QueryTriggerInteraction.Ignore)) return false;
        // A normal y of at least 0.83 allows slopes up to about 34 degrees, and colliders on
        // rigidbodies are movable objects rather than floor.
        if (floorHit.normal.y < .83f || floorHit.collider.attachedRigidbody) return false;
        Vector3 supportedPoint = floorHit.point;

        Vector3 boundedFloor;
        if (inTruck)
        {
            // Truck landings skip the NavMesh and instead need the point 0.4 above the floor to
            // lie in a truck room volume.
            if (!SemiFunc.GetRoomVolumeAtPosition(supportedPoint + Vector3.up * .4f,
                    out RoomVolume volume, out _) || !volume.Truck) return false;
            boundedFloor = supportedPoint;
        }
        else if (NavMesh.SamplePosition(supportedPoint, out NavMeshHit surface, .36f, NavMesh.AllAreas) &&
                 (surface.position - supportedPoint).sqrMagnitude <= .12f * .12f)
        {
            // Outside the truck the NavMesh surface must lie within 0.12 of the hit, and that
            // surface point becomes the landing.
            boundedFloor = surface.position;
        }
        else return false;

        // The centered probe can ride the face of an inclined triangle. Adjacent
        // supports on the same plane keep normal ramps while rejecting an edge.
        foreach (Vector3 direction in Directions)
        {
            // Each probe starts 0.21 up, 0.38 out, and reaches 0.22 below the floor.
            if (!Physics.Raycast(boundedFloor + direction * .38f + Vector3.up * .21f,
                    Vector3.down, out RaycastHit support, .43f, navigation,
                    QueryTriggerInteraction.Ignore)) return false;
            if (support.normal.y < .83f || support.collider.attachedRigidbody) return false;
        }

        int clearance = navigation | LayerMask.GetMask("PhysGrabObject");
        // The capsule covers 0.10 to 1.62 above the floor and also treats PhysGrabObject colliders
        // as blocking.
        if (Physics.CheckCapsule(boundedFloor + Vector3.up * .42f,
                boundedFloor + Vector3.up * 1.3f, .32f, clearance,
                QueryTriggerInteraction.Ignore)) return false;
        floor = boundedFloor;
        return true;
    }
}
