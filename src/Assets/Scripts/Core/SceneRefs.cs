using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// What the Unity scene held, built in code once by Build(): the main camera, the sun, the floor and the
    /// classic arena's blocks and spawn marker, the tank prefab, the NetworkManager with its transport, the
    /// body font and the music clips. The art is a blank placeholder: primitives, no textures.
    /// </summary>
    public static class SceneRefs
    {
        public const float FloorTopY = -3.11f;
        public const float OverviewCameraFov = 60f;
        /// <summary>The layers that block tanks and shells: walls, floor and tanks all sit on Default.</summary>
        public const int SolidMask = 1 << 0;

        /// <summary>Where tanks may drive, in metres: x is world X, y is world Z.</summary>
        public static readonly Rect PlayArea = Rect.MinMaxRect(-22.7f, -3.4f, 88f, 70f);

        public static bool Ready { get; private set; }
        public static NetworkManager Network { get; private set; }
        public static UnityTransport Transport { get; private set; }
        public static Camera MainCamera { get; private set; }
        public static Light Sun { get; private set; }
        public static Collider Floor { get; private set; }
        /// <summary>The network player prefab: NetworkObject + TankController, with a child "Tank" (hull box, mesh).</summary>
        public static GameObject TankPrefab { get; private set; }
        public static TankShape Shape { get; private set; }
        public static TMP_FontAsset BodyFont { get; private set; }
        public static AudioClip GameplayMusicClip { get; private set; }
        public static AudioClip RoundStartClip { get; private set; }

        /// <summary>The height of a tank's root standing on the floor.</summary>
        public static float TankRootY => FloorTopY - Shape.MeshMinY;

        public static Vector3 ArenaCenter => new Vector3(PlayArea.center.x, FloorTopY, PlayArea.center.y);

        public static Vector3 OnGround(float x, float z)
        {
            return new Vector3(x, TankRootY, z);
        }

        public static bool InsidePlayArea(Vector3 position, float margin)
        {
            return position.x >= PlayArea.xMin + margin && position.x <= PlayArea.xMax - margin
                && position.z >= PlayArea.yMin + margin && position.z <= PlayArea.yMax - margin;
        }

        /// <summary>A named scene texture; the placeholder art has none, so always null.</summary>
        public static Texture Texture(string name)
        {
            return null;
        }

        public static void Build()
        {
            if (Ready) return;

            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetPositionAndRotation(ArenaCenter + Vector3.up * 80f, Quaternion.Euler(90f, 0f, 0f));
            MainCamera = cameraObject.AddComponent<Camera>();

            var sunObject = new GameObject("Sun");
            sunObject.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Sun = sunObject.AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.intensity = 1f;
            Sun.shadows = LightShadows.Soft;

            BuildArena();
            BuildTankPrefab();

            var networkObject = new GameObject("NetworkManager");
            Network = networkObject.AddComponent<NetworkManager>();
            Transport = networkObject.AddComponent<UnityTransport>();
            Network.NetworkConfig.NetworkTransport = Transport;
            Network.NetworkConfig.PlayerPrefab = TankPrefab;
            Network.NetworkConfig.ConnectionApproval = true;

            BodyFont = new TMP_FontAsset { name = "Body Font" };
            GameplayMusicClip = AudioClip.Create("Gameplay Music", 44100 * 4, 2, 44100, false);
            RoundStartClip = AudioClip.Create("Round Start", 44100 * 2, 2, 44100, false);

            Ready = true;
            Debug.Log("[WeTank] Scene built: camera, sun, floor, classic arena, tank prefab, network manager.");
        }

        // The floor (a unit cube under the play area and its outer wall, which ArenaBuilder moves and
        // scales), the classic arena's blocks one cell wide, and one spawn marker that SpawnManager mirrors.
        private static void BuildArena()
        {
            float sx = PlayArea.width / ArenaMaps.Columns;
            float sz = PlayArea.height / ArenaMaps.Rows;
            float size = (sx + sz) * 0.5f;

            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.position = new Vector3(PlayArea.center.x, FloorTopY - 0.5f, PlayArea.center.y);
            floor.transform.localScale = new Vector3(PlayArea.width + 2f * sx, 1f, PlayArea.height + 2f * sz);
            Floor = floor.GetComponent<Collider>();

            Transform root = new GameObject("Classic Arena").transform;
            Material birch = Wood(new Color(0.87f, 0.77f, 0.6f));
            Material oak = Wood(new Color(0.66f, 0.47f, 0.28f));
            Material dark = Wood(new Color(0.33f, 0.22f, 0.14f));
            for (int col = -1; col <= ArenaMaps.Columns; col++)
            {
                for (int row = -1; row <= ArenaMaps.Rows; row++)
                {
                    if (col < 0 || row < 0 || col == ArenaMaps.Columns || row == ArenaMaps.Rows)
                    {
                        bool light = ((col + row) & 1) == 0;
                        Block(root, light ? "Birch Block" : "Dark Oak Block", light ? birch : dark, col, row, sx, sz, size);
                    }
                }
            }
            int[] posts = { 5, 4, 15, 4, 5, 9, 15, 9, 10, 3, 10, 10 };
            for (int i = 0; i < posts.Length; i += 2)
            {
                Block(root, i < 8 ? "Oak Block" : "Dark Oak Block", i < 8 ? oak : dark, posts[i], posts[i + 1], sx, sz, size);
            }

            var spawns = new GameObject("Spawn Points").AddComponent<SpawnManager>();
            Transform marker = new GameObject("Spawn 1").transform;
            marker.SetParent(spawns.transform, false);
            marker.position = new Vector3(PlayArea.xMin + 10f, FloorTopY, PlayArea.yMax - 10f);
            spawns.spawnPoints = new List<Transform> { marker };
        }

        private static Material Wood(Color color)
        {
            return new Material(Shader.Find("Standard")) { color = color };
        }

        // A cube block on grid cell (col, row), row 0 at the top (+Z) of the play area.
        private static void Block(Transform root, string name, Material material, int col, int row, float sx, float sz, float size)
        {
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.transform.SetParent(root, false);
            block.transform.position = new Vector3(PlayArea.xMin + (col + 0.5f) * sx, FloorTopY + size * 0.5f, PlayArea.yMax - (row + 0.5f) * sz);
            block.transform.localScale = Vector3.one * size;
            block.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        // The template sits active under an inactive holder: it never wakes up itself, and its copies
        // (Netcode's player objects, TankFactory's children) come out active.
        private static void BuildTankPrefab()
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var prefab = new GameObject("Tank Prefab");
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<TankController>();

            Transform tank = new GameObject("Tank").transform;
            tank.SetParent(prefab.transform, false);
            var hull = tank.gameObject.AddComponent<BoxCollider>();
            hull.center = new Vector3(0f, 1.8f, 0f);
            hull.size = new Vector3(6f, 3.6f, 6.5f);
            Part(tank, PrimitiveType.Cube, "Hull", new Vector3(0f, 1.1f, 0f), Vector3.zero, new Vector3(6f, 2.2f, 6.5f));
            Part(tank, PrimitiveType.Cube, "Turret", new Vector3(0f, 2.9f, -0.4f), Vector3.zero, new Vector3(3.6f, 1.4f, 3.6f));
            Part(tank, PrimitiveType.Cylinder, "Barrel", new Vector3(0f, 2.9f, 3.9f), new Vector3(90f, 0f, 0f), new Vector3(0.8f, 2.4f, 0.8f));
            Transform muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(tank, false);
            muzzle.localPosition = new Vector3(0f, 2.9f, 6.3f);
            TankPrefab = prefab;

            Vector3 tip = prefab.transform.InverseTransformPoint(muzzle.position);
            Shape = new TankShape
            {
                BoxCenter = tank.localPosition + hull.center,
                BoxHalfExtents = hull.size * 0.5f,
                Muzzle = tip,
                MeshMinY = tank.localPosition.y + hull.center.y - hull.size.y * 0.5f,
                BarrelTipZ = tip.z,
            };
        }

        // A placeholder mesh piece; only the hull box collides.
        private static void Part(Transform parent, PrimitiveType type, string name, Vector3 position, Vector3 euler, Vector3 scale)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = Quaternion.Euler(euler);
            part.transform.localScale = scale;
        }
    }
}
