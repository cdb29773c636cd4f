/*
 * Moves a Rigidbody from the raw horizontal and vertical input axes each frame, but only on the
 * owning client's instance.
 */
using Unity.Netcode;
using UnityEngine;

public class GamePlayerController : NetworkBehaviour
{
    [SerializeField] private float _speed = 3f;

    private Rigidbody _rb;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        var input = new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical"));
        _rb.velocity = input * _speed;
    }

    public override void OnNetworkSpawn()
    {
        if (!IsOwner)
        {
            // Only this component is removed, so the object stays and its Update stops running.
            Destroy(this);
        }
    }
}
