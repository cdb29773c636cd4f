/*
 * Builds tank GameObjects in one fixed form, either by adapting an existing prefab instance or by
 * copying the prefab's children under a new root. Both paths end in Assemble. Assemble makes the
 * root's Rigidbody kinematic and planar, ensures each tank component exists once, and hands the
 * hull BoxCollider to TankActor and TankMotor.
 */
using Unity.Netcode.Components;
using UnityEngine;

namespace WeTank
{
    public static class TankFactory
    {
        // Strips the netcode sync components from a prefab instance; the tank
        // is moved by its own motor and sync.
        public static TankActor SetupPrefabInstance(GameObject root)
        {
            var staleBody = root.GetComponent<NetworkRigidbody>();
            // Removed immediately rather than at the end of the frame, so Assemble works on the
            // object without them.
            if (staleBody != null) Object.DestroyImmediate(staleBody);
            var staleTransform = root.GetComponent<NetworkTransform>();
            if (staleTransform != null) Object.DestroyImmediate(staleTransform);

            return Assemble(root);
        }

        // Builds a tank from the prefab's children without any network object.
        public static TankActor CreateStandaloneTank(int actorId, TankKind kind, bool authority, Vector3 position, float yaw)
        {
            var root = new GameObject(kind + " " + actorId);
            // Kept inactive while children and components are added, so their Awake runs only at
            // SetActive(true), after Initialize and Configure.
            root.SetActive(false);
            position.y = SceneRefs.TankRootY;
            root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));

            if (SceneRefs.TankPrefab != null)
            {
                foreach (Transform child in SceneRefs.TankPrefab.transform)
                    Object.Instantiate(child.gameObject, root.transform, false).name = child.name;
            }

            root.AddComponent<UnityEngine.Rigidbody>();
            var tank = Assemble(root);

            root.SetActive(true);
            // Bind runs after activation, once every component's Awake has run.
            tank.Bind(actorId, kind, authority, false);
            return tank;
        }

        private static TankActor Assemble(GameObject root)
        {
            var body = root.GetComponent<Rigidbody>();
            if (body == null) body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.interpolation = RigidbodyInterpolation.None;
            // A kinematic body with rotation and height frozen, moved only by explicit pose
            // writes.
            body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezePositionY;

            // Takes the first BoxCollider found, including on inactive children, as the hull; it
            // may be null.
            var hull = root.GetComponentInChildren<BoxCollider>(true);

            var actor = GetOrAdd<TankActor>(root);
            var motor = GetOrAdd<TankMotor>(root);
            GetOrAdd<TankGun>(root);
            GetOrAdd<TankBomber>(root);
            GetOrAdd<TankSync>(root);
            GetOrAdd<TankColor>(root);

            actor.Initialize(body, hull);
            motor.Configure(hull);

            root.tag = "Player";
            return actor;
        }

        private static T GetOrAdd<T>(GameObject go) where T : Component
        {
            T c = go.GetComponent<T>();
            // Reuses an existing component, so a prefab instance that already has one keeps its
            // settings.
            return c != null ? c : go.AddComponent<T>();
        }
    }
}
