using Unity.Netcode;
using UnityEngine;
using WeTank;

// Network player tank. Binds the prefab instance's TankActor to its owning
// client on spawn: the owner teleports its motor, other clients snap the
// synced display.
public class TankController : NetworkBehaviour
{
    public float horizontalInput;
    public float verticalInput;

    TankActor m_Actor;

    // The prefab instance's TankActor (the tank on display).
    public TankActor Actor
    {
        get
        {
            return m_Actor;
        }
    }

    void Awake()
    {
        m_Actor = TankFactory.SetupPrefabInstance(gameObject);
    }

    // NGO spawn: binds the actor to its owning client.
    public override void OnNetworkSpawn()
    {
        bool owner = IsOwner;
        m_Actor.Bind((int)OwnerClientId, TankKind.Player, owner, owner);

        // Ground height at the spawn point for both the owner's motor and
        // the display on other clients.
        Vector3 p = transform.position;
        if (owner)
        {
            m_Actor.Motor.Teleport(SceneRefs.OnGround(p.x, p.z), transform.eulerAngles.y);
        }
        else
        {
            m_Actor.Sync.Snap(SceneRefs.OnGround(p.x, p.z), transform.eulerAngles.y);
        }
    }

    public override void OnNetworkDespawn()
    {
        if (m_Actor != null)
        {
            m_Actor.Unbind();
        }
    }

    public void RenameUnityObject(string name)
    {
        gameObject.name = name;
    }

    [SerializeField] public float speed = 2;
    public float turnSpeed = 100f;
}
