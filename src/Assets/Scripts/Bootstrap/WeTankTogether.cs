using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The game's start: one host object that builds the scene in code, starts every system,
    /// enters the main menu and ticks the session each frame.
    /// </summary>
    public sealed class WeTankTogether : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            GameObject host = new GameObject("WeTankTogether");
            DontDestroyOnLoad(host);
            SceneRefs.Build();
            Session.Initialize();
            ActorRegistry.Registered += MatchClient.OnActorRegistered;
            Sfx.Initialize(host);
            Music.Initialize(host);
            Effects.Initialize(host);
            host.AddComponent<BulletSystem>();
            host.AddComponent<BombSystem>();
            CameraController.Attach(SceneRefs.MainCamera);
            Minimap.Create();
            GameUI.Create();
            MenuBots.Initialize();
            AutoPilot.Initialize(host);
            host.AddComponent<WeTankTogether>();
            GameFlow.Set(FlowState.MainMenu);
        }

        void Update()
        {
            Session.Tick();
        }
    }
}
