/*
 * Network behaviour that only declares two inspector-set fields and defines no methods.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class PlayerNetwork : NetworkBehaviour
{
    [SerializeField] private bool _serverAuth;

    [SerializeField] private float _cheapInterpolationTime = 0.1f;
}
