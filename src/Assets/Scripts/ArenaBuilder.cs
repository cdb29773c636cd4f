/*
 * Builds the playing arena for a chosen map. The first build scans the scene once for wood blocks,
 * wall pieces and the floor, and turns one block of each wood into a template for new blocks. Each
 * later build destroys the blocks it made before. The classic map, or any map when no templates
 * could be made, switches the scene walls back on and restores the floor. Any other map hides the
 * scene walls, places blocks for the grid and an outer ring, stretches the floor and turns
 * numbered cells into spawn poses. Finish then syncs physics, records Current and raises Changed.
 * All state is static and shared across builds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    public static class ArenaBuilder
    {
        /// <summary>
        /// Scene pieces found by Discover whose names start with Birch, Oak or Dark and contain "
        /// Block" or " Rectangle". They are switched off for a built map and on again for the
        /// classic arena.
        /// </summary>
        static readonly List<GameObject> s_SceneWalls = new List<GameObject>();
        /// <summary>
        /// Every object Place made for the current layout; ClearBuilt destroys them all before the
        /// next Apply.
        /// </summary>
        static readonly List<GameObject> s_Built = new List<GameObject>();

        /// <summary>
        /// Index of the map last applied. It starts at 0, so a first Build(0) returns at once
        /// without discovering or touching the scene.
        /// </summary>
        public static int Current { get; private set; }
        /// <summary>
        /// Raised by Finish with the index actually applied, which is 0 when a build fell back to
        /// the original arena.
        /// </summary>
        public static event Action<int> Changed;
        /// <summary>
        /// Null for the classic arena and for a built map with no numbered cells; otherwise one
        /// pose per digit, in digit order.
        /// </summary>
        public static IReadOnlyList<SpawnPose> Spawns => s_Spawns;

        // What a built block is made from: mesh, materials, layer, tag and
        // collider, read from one scene block or generated.
        sealed class Template
        {
            public string Name;
            public Mesh Mesh;
            public Material[] Materials;
            /// <summary>
            /// World rotation of the source block; Place adds a quarter-turn about Y on top of it.
            /// </summary>
            public Quaternion Rotation;
            /// <summary>
            /// Multiplied by the cell size in Place: 1 / collider side for a reused scene mesh, 1
            /// for the generated cube.
            /// </summary>
            public Vector3 UnitScale;
            public Vector3 ColliderCenter;
            public Vector3 ColliderSize;
            public int Layer;
            public string Tag;
        }

        // Extra floor past the outer wall on every side. Metres.
        const float FloorBorder = 0.3f;
        // Bevel of the generated cube, as a share of its size, used when a
        // scene block cannot serve as a template.
        const float FallbackBevel = 0.06f;

        static List<SpawnPose> s_Spawns;
        /// <summary>
        /// Each wood template may be built from another wood's block when the scene lacks that
        /// wood, and is null only if MakeTemplate rejected its source.
        /// </summary>
        static Template s_Birch;
        static Template s_Oak;
        static Template s_Dark;
        static Transform s_Root;
        /// <summary>
        /// Set before the scan starts, so Discover runs at most once even if it throws partway.
        /// </summary>
        static bool s_Discovered;
        /// <summary>
        /// True when any template is missing; Apply then treats every map like the classic one and
        /// reports index 0.
        /// </summary>
        static bool s_Unavailable;

        // The scene floor, and a cube copy of it for when it cannot be moved.
        static Renderer s_FloorRenderer;
        /// <summary>
        /// Floor transform and its position and scale as found by Discover; RestoreFloor puts these
        /// values back.
        /// </summary>
        static Transform s_FloorTransform;
        static Vector3 s_FloorPosition;
        static Vector3 s_FloorScale;
        /// <summary>
        /// True when the floor has no renderer, is part of a static batch or has a parent; such a
        /// floor is covered by s_FloorCopy instead of being resized.
        /// </summary>
        static bool s_FloorStatic;
        /// <summary>
        /// Created on first need by FitFloor, then kept and reactivated on later builds.
        /// </summary>
        static GameObject s_FloorCopy;
        /// <summary>
        /// Unity's built-in cube mesh; if it is null, a static floor is left as it is.
        /// </summary>
        static Mesh s_CubeMesh;
        static Mesh s_BevelMesh;    // shared by every fallback template

        /// <summary>
        /// Out-of-range indices become 0 through Clamp. If applying the map throws, the original
        /// arena is applied instead, and a second failure is only logged.
        /// </summary>
        public static void Build(int index)
        {
            // For example, Build(9) with five maps becomes Build(0).
            index = ArenaMaps.Clamp(index);
            if (index == Current)
            {
                return;                   // same map next round: keep it
            }
            try
            {
                Apply(index);
            }
            catch (Exception e)
            {
                Debug.LogError("[WeTank] Couldn't build the arena '" + ArenaMaps.NameOf(index)
                    + "'; using the original one. " + e);
                try
                {
                    // Apply(0) calls ClearBuilt first, which removes every block the failed
                    // attempt had already listed, then switches the scene walls on and restores
                    // the floor.
                    Apply(0);
                }
                catch (Exception restoreFailure)
                {
                    Debug.LogError("[WeTank] Couldn't restore the original arena either: "
                        + restoreFailure);
                }
            }
        }

        // The map for the menu: the one asked for on the command line, else a
        // random built map.
        public static int PickMenuMap()
        {
            // A negative MapIndex means none was given; an index past the end becomes the classic
            // map through Clamp.
            if (CommandLine.MapIndex >= 0)
            {
                return ArenaMaps.Clamp(CommandLine.MapIndex);
            }
            // Random.Range with int bounds excludes the maximum, so this picks 1 to Count-1 and
            // never the classic map; with five maps it picks 1, 2, 3 or 4.
            return ArenaMaps.Count <= 1 ? 0 : UnityEngine.Random.Range(1, ArenaMaps.Count);
        }

        // ---------------------------------------------------------------

        static void Apply(int index)
        {
            // Templates, scene walls and floor data must exist before anything is placed.
            Discover();
            // Runs before either branch, so returning to the classic arena also removes the last
            // built layout.
            ClearBuilt();

            var map = ArenaMaps.Get(index);
            // With no usable templates, a built map is shown as the original arena.
            if (map.IsClassic || s_Unavailable)
            {
                SetSceneWalls(active: true);
                RestoreFloor();
                s_Spawns = null;
                // Reports 0 instead of the requested index when templates are missing, so Current
                // and Changed name the arena actually on screen.
                Finish(map.IsClassic ? index : 0, 0);
                return;
            }

            // The rect's x runs along world X and its y along world Z, as CellCenter uses it.
            var area = SceneRefs.PlayArea;                    // metres
            // For example, a 42 by 28 m area gives 2 m cells on both axes and a 2 m block; for a
            // 42 by 21 m area, cells are 2 by 1.5 m and blocks 1.75 m.
            float sx = area.width / ArenaMaps.Columns;        // one block
            float sz = area.height / ArenaMaps.Rows;
            // Block size is the mean of the two cell sides.
            float size = (sx + sz) * 0.5f;

            // One root is made on first use and reused; every placed block is parented to it.
            if (s_Root == null)
            {
                var root = new GameObject("[WeTank] Arena");
                s_Root = root.transform;
            }
            SetSceneWalls(active: false);

            int blocks = 0;
            // Sorted keys -> the spawn points come out in the map's order,
            // "1".."9".
            var points = new SortedDictionary<char, Vector3>();

            // The loops stop at the smaller of the grid size and the string's size. Short or
            // missing rows leave the rest of the grid open, and extra characters are ignored.
            for (int row = 0; row < ArenaMaps.Rows && row < map.Rows.Length; row++)
            {
                var line = map.Rows[row];
                for (int col = 0; col < ArenaMaps.Columns && col < line.Length; col++)
                {
                    char c = line[col];
                    Vector3 cell = CellCenter(area, sx, sz, col, row);

                    // If a digit repeats, the later cell in row-major order replaces the earlier
                    // one.
                    if (c >= '1' && c <= '9')
                    {
                        points[c] = SpawnPoint(cell, sx, sz, col, row);
                        continue;
                    }
                    var template = TemplateFor(c, col, row);
                    if (template == null)
                    {
                        continue;                 // '.', ' ' or unknown: open
                    }
                    // Digits and other non-letters are not upper case, so only 'L', 'O', 'D' and
                    // 'X' stack two high.
                    int levels = char.IsUpper(c) ? 2 : 1;
                    for (int level = 0; level < levels; level++)
                    {
                        // The seed only sets the quarter-turn in Place (seed & 3). For example,
                        // col 2, row 3, level 0 gives 53, and 53 & 3 = 1, so a 90-degree turn.
                        Place(template, cell, size, level, col * 7 + row * 13 + level * 5);
                        blocks++;
                    }
                }
            }

            // The outer wall is a ring of blocks one cell outside the grid.
            // The corners and the middle of each side are two blocks high.
            int midColumn = ArenaMaps.Columns / 2;
            // With 21 columns and 14 rows, midColumn is 10 and midRow is 7, so the tall side
            // pieces sit on rows 6 and 7.
            int midRow = ArenaMaps.Rows / 2;
            // The loops cover columns -1..21 and rows -1..14, 368 cells, of which only the 74 on
            // the border pass the test below.
            for (int col = -1; col <= ArenaMaps.Columns; col++)
            {
                for (int row = -1; row <= ArenaMaps.Rows; row++)
                {
                    bool vertical = col == -1 || col == ArenaMaps.Columns;
                    bool horizontal = row == -1 || row == ArenaMaps.Rows;
                    if (!vertical && !horizontal)
                    {
                        continue;
                    }
                    // Tall pieces are the 4 corners, 2 at column 10 on the top and bottom rows,
                    // and 4 on rows 6 and 7 of the side columns. That gives 10 tall and 64 single
                    // cells, 84 blocks in all.
                    bool tall = (vertical && horizontal)
                        || (horizontal && col == midColumn)
                        || (vertical && (row == midRow - 1 || row == midRow));
                    // Birch and dark alternate around the ring by cell parity. Negative
                    // coordinates still work: (-1,-1) sums to -2, and -2 & 1 is 0, so birch.
                    var wood = ((col + row) & 1) == 0 ? s_Birch : s_Dark;
                    var cell = CellCenter(area, sx, sz, col, row);
                    int levels = tall ? 2 : 1;
                    for (int level = 0; level < levels; level++)
                    {
                        // Negative seeds still give a turn of 0 to 3 quarters, because & 3 uses
                        // two's complement: col -1, row -1 gives -14, and -14 & 3 = 2, so 180
                        // degrees.
                        Place(wood, cell, size, level, col * 3 + row * 11 + level);
                        blocks++;
                    }
                }
            }

            // Stretch the floor under the whole build, outer wall included.
            FitFloor(area, sx, sz);

            // Numbered cells become the spawn points; a map without any keeps
            // the default spawns.
            s_Spawns = BuildSpawns(points, area);

            Finish(index, blocks);
        }

        static void Finish(int index, int blocks)
        {
            // Moves the new colliders into the physics scene now, so queries made before the next
            // simulation step see this layout.
            Physics.SyncTransforms();   // colliders were just placed or moved
            Current = index;
            Debug.Log("[WeTank] Arena: " + ArenaMaps.NameOf(index)
                + (blocks > 0 ? $" ({blocks} blocks)" : ""));

            var handler = Changed;
            if (handler == null)
            {
                return;
            }
            // Each handler is called on its own, so one that throws is logged without skipping the
            // rest. Its exception also never reaches Build's catch, where it would trigger the
            // fallback to the original arena.
            foreach (Action<int> each in handler.GetInvocationList())
            {
                try
                {
                    each(index);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // Centre of grid cell (col, row), with row 0 at the top (+Z) of the
        // play area, at the height of the floor top.
        static Vector3 CellCenter(Rect area, float sx, float sz, int c, int r)
        {
            // Worked example: xMin 0, yMax 28, 2 m cells. Cell (0,0) is at x 1, z 27. Column -1
            // gives x -1, one cell outside the area, which the outer ring uses.
            return new Vector3(
                area.xMin + (c + 0.5f) * sx,
                SceneRefs.FloorTopY,
                area.yMax - (r + 0.5f) * sz);
        }

        // A spawn on the first or last row or column is moved half a block
        // away from the outer wall.
        static Vector3 SpawnPoint(Vector3 center, float sx, float sz, int c, int r)
        {
            // With 2 m cells, a spawn in column 0 moves from x 1 to x 2, the line between columns
            // 0 and 1. Column 20 and row 13 move the opposite way.
            if (c == 0)
            {
                center.x += sx * 0.5f;
            }
            else if (c == ArenaMaps.Columns - 1)
            {
                center.x -= sx * 0.5f;
            }
            if (r == 0)
            {
                center.z -= sz * 0.5f;
            }
            else if (r == ArenaMaps.Rows - 1)
            {
                center.z += sz * 0.5f;
            }
            return center;
        }

        // ---------------------------------------------------------------

        static Template TemplateFor(char ch, int c, int r)
        {
            // Upper case is folded to lower case here, so a tall block uses the same wood as its
            // one-high form.
            switch (char.ToLowerInvariant(ch))
            {
                case 'l': return s_Birch;
                case 'o': return s_Oak;
                case 'd': return s_Dark;
                // The same parity rule as the outer ring: an even col + row sum gives birch, an
                // odd one dark oak.
                case 'x': return ((c + r) & 1) != 0 ? s_Dark : s_Birch;
                default: return null;
            }
        }

        // level 0 sits on the floor, level 1 is the storey above it. The
        // block is scaled from its unit size to the whole cell.
        static void Place(Template t, Vector3 floorCenter, float size, int level, int seed)
        {
            var go = new GameObject("Arena " + t.Name);
            go.layer = t.Layer;
            if (!string.IsNullOrEmpty(t.Tag))
            {
                try
                {
                    // Assigning a tag not defined in the project throws UnityException.
                    go.tag = t.Tag;
                }
                catch (UnityException)
                {
                    // unknown tag: the block stays untagged
                }
            }
            var tr = go.transform;
            // Parented without keeping the world position; the world pose is set right after.
            tr.SetParent(s_Root, false);

            // seed & 3 gives 0 to 3 quarter-turns about Y, applied before the template's own
            // rotation.
            float turn = 90f * (seed & 3);
            tr.SetPositionAndRotation(
                new Vector3(floorCenter.x, SceneRefs.FloorTopY + size * (level + 0.5f), floorCenter.z),
                Quaternion.Euler(0f, turn, 0f) * t.Rotation);
            // For a reused mesh with a 0.5 m collider, UnitScale is 2, and a 2 m cell gives scale
            // 4, so the collider's side becomes 0.5 × 4 = 2 m.
            tr.localScale = t.UnitScale * size;

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = t.Mesh;
            var render = go.AddComponent<MeshRenderer>();
            render.sharedMaterials = t.Materials;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            render.receiveShadows = true;

            // The collider takes the template's box and the mesh's scale.
            var col = go.AddComponent<BoxCollider>();
            col.center = t.ColliderCenter;
            col.size = t.ColliderSize;
            s_Built.Add(go);
        }

        // Each spawn faces the centre of the play area, snapped to 15 degrees.
        static List<SpawnPose> BuildSpawns(SortedDictionary<char, Vector3> points, Rect area)
        {
            var spawns = new List<SpawnPose>(points.Count);
            // Y is 0 on both sides of the subtraction, so the facing direction stays horizontal.
            var center = new Vector3(area.center.x, 0f, area.center.y);

            foreach (var pair in points)
            {
                var point = pair.Value;
                var toCenter = center - new Vector3(point.x, 0f, point.z);
                // A spawn within 0.1 m of the centre gets yaw 0, since LookRotation needs a
                // non-zero direction.
                float yaw = toCenter.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toCenter).eulerAngles.y
                    : 0f;
                // For example, 33.7 degrees / 15 is 2.25, which rounds to 2, giving 30 degrees.
                yaw = Mathf.Round(yaw / 15f) * 15f;
                spawns.Add(new SpawnPose
                {
                    Position = SceneRefs.OnGround(point.x, point.z),
                    Yaw = yaw
                });
            }
            return spawns.Count > 0 ? spawns : null;
        }

        static void ClearBuilt()
        {
            foreach (var go in s_Built)
            {
                if (go != null)
                {
                    // Deactivating hides the block and takes its collider out now, so the old and
                    // new layouts never overlap within this frame.
                    go.SetActive(false);       // the destroy happens next frame
                    UnityEngine.Object.Destroy(go);
                }
            }
            s_Built.Clear();
        }

        static void SetSceneWalls(bool active)
        {
            foreach (var wall in s_SceneWalls)
            {
                // Null skips pieces destroyed since Discover; only pieces whose state differs are
                // changed.
                if (wall != null && wall.activeSelf != active)
                {
                    wall.SetActive(active);
                }
            }
        }

        // ---------------------------------------------------------------

        // Puts floor under the whole build: a movable floor is moved and
        // scaled, a static one is hidden behind a scaled cube copy.
        static void FitFloor(Rect area, float sx, float sz)
        {
            if (s_FloorTransform == null)
            {
                return;
            }
            // The area plus one cell per side for the outer ring plus the border. For example, 42
            // m + 2 × 2 m + 2 × 0.3 m = 46.6 m.
            float width = area.width + 2f * sx + 2f * FloorBorder;
            float depth = area.height + 2f * sz + 2f * FloorBorder;
            // Height and Y scale keep the floor's original values; only X and Z are resized.
            var center = new Vector3(area.center.x, s_FloorPosition.y, area.center.y);
            var scale = new Vector3(width, s_FloorScale.y, depth);

            if (!s_FloorStatic)
            {
                s_FloorTransform.position = center;
                s_FloorTransform.localScale = scale;
                return;
            }
            // A static floor cannot be moved: cover its place with a cube of
            // the build's footprint and turn the original off.
            if (s_FloorCopy == null)
            {
                // Without a cube mesh no copy can be made, and the static floor stays as it is.
                if (s_CubeMesh == null)
                {
                    return;
                }
                s_FloorCopy = new GameObject("[WeTank] Arena Floor");
                s_FloorCopy.AddComponent<MeshFilter>().sharedMesh = s_CubeMesh;
                var render = s_FloorCopy.AddComponent<MeshRenderer>();
                if (s_FloorRenderer != null)
                {
                    render.sharedMaterials = s_FloorRenderer.sharedMaterials;
                }
                render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                render.receiveShadows = true;
                // The copy gets only a mesh and renderer. The original is hidden only through its
                // renderer, so its object and any collider stay active.
                s_FloorCopy.layer = s_FloorTransform.gameObject.layer;
            }
            if (s_FloorCopy != null)
            {
                s_FloorCopy.transform.SetPositionAndRotation(center, s_FloorTransform.rotation);
                s_FloorCopy.transform.localScale = scale;
                s_FloorCopy.SetActive(true);
                if (s_FloorRenderer != null)
                {
                    s_FloorRenderer.enabled = false;
                }
            }
        }

        static void RestoreFloor()
        {
            if (s_FloorTransform == null)
            {
                return;
            }
            // A movable floor goes back to its saved position and scale; a static one shows its
            // own renderer again and hides the copy.
            if (!s_FloorStatic)
            {
                s_FloorTransform.position = s_FloorPosition;
                s_FloorTransform.localScale = s_FloorScale;
                return;
            }
            if (s_FloorCopy != null)
            {
                s_FloorCopy.SetActive(false);
            }
            if (s_FloorRenderer != null)
            {
                s_FloorRenderer.enabled = true;
            }
        }

        // One-time look-up of the scene's blocks, walls and floor. Inactive
        // pieces are found too, and a scene that lacks a wood species falls
        // back to whatever is there.
        static void Discover()
        {
            if (s_Discovered)
            {
                return;
            }
            // Set first, so a failure during the scan is not retried on later builds.
            s_Discovered = true;

            GameObject birch = null, oak = null, dark = null;
            // The true argument includes inactive objects, so walls hidden by an earlier build or
            // in the scene are still found.
            foreach (var meshRenderer in UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true))
            {
                var go = meshRenderer.gameObject;
                string name = go.name;
                // Objects outside a valid scene, such as prefab assets, are skipped, as are pieces
                // without a BoxCollider.
                if (!go.scene.IsValid() || go.GetComponent<BoxCollider>() == null)
                {
                    continue;                          // asset or collider-less
                }
                if (!(name.StartsWith("Birch") || name.StartsWith("Oak") || name.StartsWith("Dark"))
                    || !(name.Contains(" Block") || name.Contains(" Rectangle")))
                {
                    continue;
                }
                // Pieces under a TankActor are skipped, so they are neither toggled nor used as
                // templates.
                if (meshRenderer.GetComponentInParent<TankActor>() != null)
                {
                    continue;                          // fighter prefab copy
                }
                // Both Block and Rectangle pieces are toggled as scene walls.
                s_SceneWalls.Add(go);
                // Only Block pieces can become templates, and only the first of each wood the
                // search returns.
                if (!name.Contains(" Block"))
                {
                    continue;
                }
                if (birch == null && name.StartsWith("Birch")) { birch = go; }
                else if (oak == null && name.StartsWith("Oak")) { oak = go; }
                else if (dark == null && name.StartsWith("Dark")) { dark = go; }
            }

            // The built-in cube mesh, for the floor copy.
            s_CubeMesh = BuiltinCube();
            // A missing wood borrows another wood's block, but keeps its own name. For example,
            // with no birch, the oak block is used for "Birch".
            s_Birch = MakeTemplate(birch ?? oak ?? dark, "Birch");
            s_Oak = MakeTemplate(oak ?? birch ?? dark, "Oak");
            s_Dark = MakeTemplate(dark ?? oak ?? birch, "Dark Oak");
            s_Unavailable = s_Birch == null || s_Oak == null || s_Dark == null;

            var floor = SceneRefs.Floor;
            if (floor != null)
            {
                s_FloorTransform = floor.transform;
                s_FloorPosition = s_FloorTransform.position;
                s_FloorScale = s_FloorTransform.localScale;
                s_FloorRenderer = floor.GetComponent<Renderer>();
                // Any of these makes the floor count as static, so FitFloor covers it with a copy
                // instead of moving it.
                s_FloorStatic = s_FloorRenderer == null
                    || s_FloorRenderer.isPartOfStaticBatch
                    || s_FloorTransform.parent != null;
            }
            Debug.Log($"[WeTank] Arena blocks: {s_SceneWalls.Count} scene wall pieces; templates "
                + Describe(birch) + " / " + Describe(oak) + " / " + Describe(dark)
                + "; floor " + (s_FloorTransform == null
                    ? "missing"
                    : (s_FloorStatic ? "static (copied)" : "resizable"))
                + (s_Unavailable ? " - NO TEMPLATES, built layouts disabled" : ""));
        }

        /// <summary>
        /// Text for the discovery log: object name, mesh name or "?", and whether it is
        /// static-batched.
        /// </summary>
        static string Describe(GameObject go)
        {
            if (go == null)
            {
                return "none";
            }
            var filter = go.GetComponent<MeshFilter>();
            var render = go.GetComponent<Renderer>();
            string mesh = filter != null && filter.sharedMesh != null
                ? filter.sharedMesh.name : "?";
            return go.name + " (" + mesh
                + (render != null && render.isPartOfStaticBatch ? ", static batch" : "") + ")";
        }

        // Reads mesh, materials, layer, tag and collider from one scene block.
        static Template MakeTemplate(GameObject source, string name)
        {
            if (source == null)
            {
                return null;
            }
            var filter = source.GetComponent<MeshFilter>();
            var render = source.GetComponent<MeshRenderer>();
            var collider = source.GetComponent<BoxCollider>();
            // A source without a filter, renderer, box collider or at least one material yields no
            // template.
            if (filter == null || render == null || collider == null
                || render.sharedMaterials == null || render.sharedMaterials.Length == 0)
            {
                return null;
            }
            var t = new Template
            {
                Name = name,
                Materials = render.sharedMaterials,
                Layer = source.layer,
                Tag = source.tag
            };
            // A roughly cubic, non-batched block is reused as it is, scaled
            // to a unit cube by its own collider; anything else falls back to
            // a generated bevelled cube.
            var mesh = filter.sharedMesh;
            // The collider must be cubic to within 5 % of its X side: 1 × 1.04 × 0.98 passes, 1 ×
            // 1.1 × 1 does not. A static-batched renderer's shared mesh is the combined batch, so
            // it is not reused.
            if (mesh != null && !render.isPartOfStaticBatch
                && collider.size.x > 1e-6f
                && Mathf.Abs(collider.size.x - collider.size.y) < collider.size.x * 0.05f
                && Mathf.Abs(collider.size.x - collider.size.z) < collider.size.x * 0.05f)
            {
                // The X side is used as the block's unit, so the collider's X side becomes one
                // cell.
                float scale = collider.size.x;
                t.Mesh = mesh;
                t.Rotation = source.transform.rotation;
                t.UnitScale = Vector3.one / scale;
                t.ColliderCenter = collider.center;
                t.ColliderSize = collider.size;
                return t;
            }
            // One bevel mesh is built on first need and shared by every fallback template.
            if (s_BevelMesh == null)
            {
                s_BevelMesh = BevelCube(FallbackBevel);
            }
            t.Mesh = s_BevelMesh;
            // The generated cube is one metre across with a matching one-metre collider at its
            // centre.
            t.Rotation = Quaternion.identity;
            t.UnitScale = Vector3.one;
            t.ColliderCenter = Vector3.zero;
            t.ColliderSize = Vector3.one;
            return t;
        }

        static Mesh BuiltinCube()
        {
            // The temporary cube is deactivated at once, and Destroy takes effect later. The
            // returned mesh is Unity's shared built-in cube, not a per-object copy.
            var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            temp.SetActive(false);
            var filter = temp.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            UnityEngine.Object.Destroy(temp);
            return mesh;
        }

        // Deterministic: no Random state, no reliance on CreatePrimitive.
        static Mesh BevelCube(float bevel)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            // Adds one flat polygon, wound to face along n.
            void Polygon(Vector3 n, Vector3[] c)
            {
                // Each polygon gets its own vertices with one shared normal, so edges between
                // faces stay hard.
                n.Normalize();
                int start = vertices.Count;
                foreach (var p in c)
                {
                    vertices.Add(p);
                    normals.Add(n);
                    uvs.Add(PlanarUv(p, n));
                }
                // Fan triangulation; faces lie in the plane n.
                for (int i = 1; i + 1 < c.Length; i++)
                {
                    // If the fan triangle's cross product points against n, two indices are
                    // swapped so its front side faces along n.
                    bool reversed = Vector3.Dot(Vector3.Cross(c[i] - c[0], c[i + 1] - c[0]), n) < 0f;
                    triangles.Add(start);
                    triangles.Add(reversed ? start + i + 1 : start + i);
                    triangles.Add(reversed ? start + i : start + i + 1);
                }
            }

            float half = 0.5f;                       // local metres
            // With a 0.06 bevel, core is 0.44: each flat face is a 0.88 m square, 0.5 m from the
            // centre.
            float core = 0.5f - bevel;               // where a flat face ends
            // Six faces, inset by the bevel on every edge.
            for (int axis = 0; axis < 3; axis++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    var n = Axis(axis) * sign;
                    // u and v are the two other axes, in cyclic order, spanning the face.
                    var u = Axis((axis + 1) % 3);
                    var v = Axis((axis + 2) % 3);
                    var c = n * half;
                    Polygon(n, new[]
                    {
                        c + (-u - v) * core, c + (u - v) * core,
                        c + (u + v) * core, c + (-u + v) * core
                    });
                }
            }
            // Twelve 45-degree edge bevels joining the faces they split.
            for (int a = 0; a < 3; a++)
            {
                // Each strip joins the face on axis a to the face on axis b, running along the
                // third axis from -core to core. Its edge in the a-b plane runs from (0.5, 0.44)
                // to (0.44, 0.5), which is 45 degrees.
                int b = (a + 1) % 3, cIndex = (a + 2) % 3;
                for (int sa = -1; sa <= 1; sa += 2)
                {
                    for (int sb = -1; sb <= 1; sb += 2)
                    {
                        var fa = Axis(a) * sa;
                        var fb = Axis(b) * sb;
                        var fc = Axis(cIndex);
                        Polygon((fa + fb).normalized, new[]
                        {
                            fa * half + fb * core - fc * core,
                            fa * half + fb * core + fc * core,
                            fa * core + fb * half + fc * core,
                            fa * core + fb * half - fc * core
                        });
                    }
                }
            }
            // Eight triangular corners.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        var mx = new Vector3(sx, 0, 0);
                        var my = new Vector3(0, sy, 0);
                        var mz = new Vector3(0, 0, sz);
                        // Each corner triangle closes the gap where three bevel strips meet. Per
                        // cube that is 24 + 48 + 24 = 96 vertices and 12 + 24 + 8 = 44 triangles.
                        Polygon((mx + my + mz).normalized, new[]
                        {
                            mx * half + my * core + mz * core,
                            mx * core + my * half + mz * core,
                            mx * core + my * core + mz * half
                        });
                    }
                }
            }

            var mesh = new Mesh { name = "Arena Bevel Cube" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs set above, so this must come after
            // them.
            mesh.RecalculateTangents();
            return mesh;
        }

        static Vector3 Axis(int index)
        {
            // 0 is X, 1 is Y, and any other index is Z.
            return index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;
        }

        // Projects onto the plane across the normal's largest axis.
        static Vector2 PlanarUv(Vector3 v, Vector3 n)
        {
            // Ties go to X first, then Y, so a bevel normal such as (1,1,0) projects onto the Z-Y
            // plane. Adding 0.5 maps the cube's -0.5..0.5 range onto 0..1.
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            if (ax >= ay && ax >= az)
            {
                return new Vector2(v.z + 0.5f, v.y + 0.5f);
            }
            return ay >= az ? new Vector2(v.x + 0.5f, v.z + 0.5f) : new Vector2(v.x + 0.5f, v.y + 0.5f);
        }
    }
}
