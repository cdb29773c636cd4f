using System.Collections.Generic;
using UnityEngine;
using WeTank;

// Spawn poses for the tank prefab instances.
//
// Each pose carries the point's ground Y and a yaw pointing at the arena
// centre.
public class SpawnManager : MonoBehaviour
{
    public GameObject playerPrefab;
    public float spawnRadius = 2f;

    public List<GameObject> players = new List<GameObject>();

    public List<Transform> spawnPoints;

    // Single instance per scene.
    static SpawnManager s_Instance;
    static List<SpawnPose> s_Cached;

    void Awake()
    {
        s_Instance = this;
        // A new scene's instance drops the previous scene's cache, so poses come from its own
        // markers.
        s_Cached = null;
    }

    // Spawn poses in world space. Generated arena spawns when present,
    // otherwise poses built from the authored markers.
    public static List<SpawnPose> GetSpawnPoses()
    {
        IReadOnlyList<SpawnPose> gen = ArenaBuilder.Spawns;
        if (gen != null && gen.Count > 0)
        {
            // Copies are returned so callers can reorder or remove entries without changing shared
            // data.
            return new List<SpawnPose>(gen);
        }
        if (s_Cached == null)
        {
            s_Cached = Build();
        }
        return new List<SpawnPose>(s_Cached);
    }

    // Authored markers, plus their mirrors across the arena centre and four
    // edge midpoints; a candidate is kept only when it lies inside the play
    // area and at least 15 units from every kept point. Each slot's Y is the
    // ground height at its (x, z), and its yaw faces the centre, snapped to
    // 15 degrees.
    static List<SpawnPose> Build()
    {
        var xz = new List<Vector3>();
        if (s_Instance != null && s_Instance.spawnPoints != null)
        {
            foreach (Transform t in s_Instance.spawnPoints)
            {
                if (t != null)
                {
                    xz.Add(t.position);
                }
            }
        }

        var area = SceneRefs.PlayArea;
        var centre = SceneRefs.ArenaCenter;
        var candidates = new List<Vector3>();
        // Only authored markers are mirrored; candidates are never mirrored again.
        foreach (Vector3 p in xz.ToArray())
        {
            candidates.Add(new Vector3(2f * centre.x - p.x, 0f, p.z));
            candidates.Add(new Vector3(p.x, 0f, 2f * centre.z - p.z));
            candidates.Add(new Vector3(2f * centre.x - p.x, 0f, 2f * centre.z - p.z));
        }

        // The area's y bounds are used as world z.
        candidates.Add(new Vector3(centre.x, 0f, area.yMax - 8f));
        candidates.Add(new Vector3(centre.x, 0f, area.yMin + 8f));
        // Side points sit 10 units inside the x edges, 2 more than the z edges.
        candidates.Add(new Vector3(area.xMin + 8f + 2f, 0f, centre.z));
        candidates.Add(new Vector3(area.xMax - 8f - 2f, 0f, centre.z));

        foreach (Vector3 c in candidates)
        {
            if (!SceneRefs.InsidePlayArea(c, 7.5f))
            {
                continue;
            }
            bool tooClose = false;
            // Authored markers are kept unconditionally, and earlier candidates claim space first,
            // so list order decides which survive.
            foreach (Vector3 used in xz)
            {
                if (Vector2.Distance(new Vector2(used.x, used.z), new Vector2(c.x, c.z)) < 15f)
                {
                    tooClose = true;
                    break;
                }
            }
            if (!tooClose)
            {
                xz.Add(c);
            }
        }

        // Guarantees at least one pose.
        if (xz.Count == 0)
        {
            xz.Add(centre);
        }

        var poses = new List<SpawnPose>(xz.Count);
        foreach (Vector3 p in xz)
        {
            Vector3 dir = centre - p;
            dir.y = 0f;
            // A point within 0.1 of the centre has no usable direction, so it gets yaw 0.
            float yaw = dir.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(dir).eulerAngles.y
                : 0f;
            // For example, 37 degrees gives 2.47, rounds to 2 and snaps to 30.
            yaw = Mathf.Round(yaw / 15f) * 15f;
            poses.Add(new SpawnPose
            {
                Position = SceneRefs.OnGround(p.x, p.z),
                Yaw = yaw,
            });
        }
        return poses;
    }

    public void RespawnPlayer(GameObject player)
    {
    }

    public void AddNewPlayer(GameObject player)
    {
    }
}
