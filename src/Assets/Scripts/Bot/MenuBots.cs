using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The battle behind the main menu: while the flow is at the main menu, a few bot tanks of
    /// their own world fight on a menu map. There is no match to ask, so they die and respawn
    /// here. They leave when a session starts and come back with the main menu.
    /// </summary>
    public static class MenuBots
    {
        const int Count = 4;
        const int FirstId = 200000;        // clear of the players' client ids and the match bots' 100000+
        const float RespawnDelay = 2.5f;   // as in a match (MatchServer)
        const float Protection = 1.75f;

        static readonly List<TankActor> s_Tanks = new List<TankActor>();
        static bool s_Initialized;

        public static void Initialize()
        {
            if (s_Initialized) return;
            s_Initialized = true;
            GameFlow.Changed += OnFlowChanged;
            OnFlowChanged();
        }

        /// <summary>Removes the menu tanks, their shells and their bombs.</summary>
        public static void Stop()
        {
            if (s_Tanks.Count == 0) return;
            foreach (TankActor tank in s_Tanks)
            {
                if (tank == null) continue;
                tank.InputSource = null;
                tank.Unbind();
                tank.gameObject.SetActive(false);
                Object.Destroy(tank.gameObject);
            }
            s_Tanks.Clear();
            BulletSystem.Instance?.Clear();
            BombSystem.Instance?.Clear();
            Debug.Log("[WeTank] Menu bots stopped");
        }

        /// <summary>A menu tank hit by a menu shell or blast dies here.</summary>
        internal static void Kill(TankActor tank)
        {
            Effects.TankExplosion(tank.Position, tank.ColorIndex, false);
            Sfx.Play(SfxId.Explode, tank.Position, 0.7f);
            tank.SetDead();
        }

        static void OnFlowChanged()
        {
            if (GameFlow.State == FlowState.MainMenu) Run();
            else if (GameFlow.InSession) Stop();
        }

        static void Run()
        {
            s_Tanks.RemoveAll(t => t == null);
            if (s_Tanks.Count > 0 || !SceneRefs.Ready) return;

            ArenaBuilder.Build(ArenaBuilder.PickMenuMap());
            List<SpawnPose> poses = SpawnManager.GetSpawnPoses();
            int first = Random.Range(0, poses.Count);
            for (int i = 0; i < Count && i < poses.Count; i++)
            {
                SpawnPose pose = poses[(first + i) % poses.Count];
                TankActor tank = TankFactory.CreateStandaloneTank(FirstId + i, TankKind.MenuBot, true,
                    SceneRefs.OnGround(pose.Position.x, pose.Position.z), pose.Yaw);
                tank.SetProfile("Bot " + (i + 1), i);
                tank.InputSource = new TankBrain(i % 3);
                tank.Died += OnDied;
                s_Tanks.Add(tank);
            }
            Debug.Log("[WeTank] Menu bots: " + s_Tanks.Count + " tanks on " + ArenaMaps.NameOf(ArenaBuilder.Current));
        }

        static void OnDied(TankActor tank)
        {
            tank.StartCoroutine(RespawnLater(tank));
        }

        // Back after the delay, at the spawn point farthest from the other menu tanks.
        static IEnumerator RespawnLater(TankActor tank)
        {
            yield return new WaitForSeconds(RespawnDelay);
            if (tank == null || tank.IsAlive || !s_Tanks.Contains(tank)) yield break;

            List<SpawnPose> poses = SpawnManager.GetSpawnPoses();
            SpawnPose best = poses[0];
            float bestRoom = -1f;
            foreach (SpawnPose pose in poses)
            {
                float room = float.MaxValue;
                foreach (TankActor other in s_Tanks)
                    if (other != null && other != tank && other.IsAlive) room = Mathf.Min(room, Vector3.Distance(other.Position, pose.Position));
                if (room > bestRoom)
                {
                    bestRoom = room;
                    best = pose;
                }
            }
            tank.Respawn(SceneRefs.OnGround(best.Position.x, best.Position.z), best.Yaw, Protection);
        }
    }
}
