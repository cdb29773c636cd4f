using UnityEngine;

namespace WeTank
{
/// <summary>Top-level screen flow (menus are UI flow, not network state).</summary>
public enum FlowState
{
    Boot,
    MainMenu,
    Connecting,
    InSession,
}

/// <summary>Server-authoritative match phase. Replicated to every client.</summary>
public enum MatchPhase : byte
{
    Lobby,
    Countdown,
    Playing,
    RoundOver,
}

public enum TankKind : byte
{
    Player,
    Bot,
    MenuBot,
}

public enum MsgType : byte
{
    Profile = 1,
    Ready = 2,
    State = 3,
    Fire = 4,
    Hit = 5,
    DropBomb = 6,
    BombTrigger = 7,
    Lobby = 20,
    StateRelay = 21,
    FireRelay = 22,
    Kill = 23,
    Respawn = 24,
    /// <summary>Server → clients: one line for the announcer strip.</summary>
    Notice = 25,
    BombDropped = 26,
    BombDetonated = 27,
}

/// <summary>Gameplay input reads are suppressed while a UI widget owns the pointer/keys.</summary>
public static class InputGate
{
    public static bool GameplayBlocked;
}

/// <summary>Process-wide UI flags: whether the Pause menu and the Settings menu are open.</summary>
public static class UIState
{
    public static bool PauseOpen;
    public static bool SettingsOpen;
}

/// <summary>One kill, as replicated to clients to drive the killfeed banner.</summary>
public struct KillEvent
{
    public int VictimId;
    public int ShooterId;
    public ushort ShotId;
    public Vector3 Position;
}

/// <summary>One shot, replicated server→clients.</summary>
public struct FireEvent
{
    public int ShooterId;
    public ushort ShotId;
    public Vector3 Origin;
    public float Yaw;
    public float Age;
}

public struct RespawnEvent
{
    public int ActorId;
    public Vector3 Position;
    public float Yaw;
    public float Protection;
    public byte Teleport;
}

/// <summary>Everything one command produces for a tank.</summary>
public struct TankCommand
{
    public float Throttle;   // -1..1
    public float Turn;       // -1..1
    public bool Fire;
    public bool DropBomb;
}

/// <summary>Sound cues.</summary>
public enum SfxId
{
    Fire,
    Bounce,
    BulletClash,
    Explode,
    Blocked,
    UiClick,
    UiHover,
    CountdownTick,
    CountdownGo,
    Respawn,
    Join,
    Leave,
    Win,
    BombDrop, // tank releases a shell onto the floor
    BombArm,
    BombBlast,
}

/// <summary>Frozen pre-match pose (spawn point + facing).</summary>
public struct SpawnPose
{
    public Vector3 Position;
    public float Yaw;
}

/// <summary>Collision box, muzzle and mesh extents of a tank model.</summary>
public struct TankShape
{
    public Vector3 BoxCenter;
    public Vector3 BoxHalfExtents;
    public Vector3 Muzzle;
    public float MeshMinY;
    public float BarrelTipZ;
}

public struct TankState
{
    public int ActorId;
    public ushort Seq;
    public double Time;
    public Vector3 Position;
    public float Yaw;
    public float Speed;
    public float TurnRate;
    public bool Alive;
    public byte Teleport;
}

public struct HitReport
{
    public int VictimId;
    public int ShooterId;
    public ushort ShotId;
    public Vector3 Position;
}

public struct BombDrop
{
    public int OwnerId;
    public ushort BombId;
    public Vector3 Position;
    public float Age;
    public int ColorIndex;
}

public struct BombDetonation
{
    public int OwnerId;
    public ushort BombId;
    public Vector3 Position;
    public int CauseShooterId; // owner whose shot set it off
    public ushort CauseShotId;
    public bool Fizzle;
}

public struct BombTrigger
{
    public int OwnerId;
    public ushort BombId;
    public int TriggererId;
}

/// <summary>Camera presets.</summary>
public enum CameraView
{
    Overview,
    Chase,
    Cockpit,
    Follow,
    Isometric,
}

}
