/*
 * Tracks tanks by actor id, in a registration-ordered list, and the local human's tank; Register
 * and Unregister keep all three in step and raise matching events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>Every bound tank by actor id, plus the local player's own tank.</summary>
    public static class ActorRegistry
    {
        static readonly Dictionary<int, TankActor> s_ById = new Dictionary<int, TankActor>();
        static readonly List<TankActor> s_All = new List<TankActor>();

        public static event Action<TankActor> Registered;
        public static event Action<TankActor> Unregistered;

        public static IReadOnlyList<TankActor> All => s_All;
        public static TankActor LocalPlayer { get; private set; }

        public static TankActor Get(int actorId)
        {
            // Unity's null check makes a destroyed tank that is still mapped come back as null.
            return s_ById.TryGetValue(actorId, out var tank) && tank != null ? tank : null;
        }

        internal static void Register(TankActor tank)
        {
            // A different live tank with this id is displaced; if it is not a player, it is also
            // detached from input and destroyed.
            if (s_ById.TryGetValue(tank.ActorId, out var existing) && existing != null && existing != tank)
            {
                Debug.LogWarning($"[WeTank] Actor id {tank.ActorId} registered twice; replacing {existing.name} with {tank.name}");
                Unregister(existing);
                if (existing.Kind != TankKind.Player)
                {
                    existing.InputSource = null;
                    existing.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
            }

            s_ById[tank.ActorId] = tank;
            if (!s_All.Contains(tank)) s_All.Add(tank);
            if (tank.IsLocalHuman) LocalPlayer = tank;
            Registered?.Invoke(tank);
        }

        internal static void Unregister(TankActor tank)
        {
            // Drops the id only if it still maps to this tank, so a replaced tank's successor
            // stays mapped.
            if (s_ById.TryGetValue(tank.ActorId, out var current) && current == tank)
                s_ById.Remove(tank.ActorId);

            if (s_All.Remove(tank))
            {
                if (LocalPlayer == tank) LocalPlayer = null;
                // Raised only when the tank was listed, so repeat calls fire nothing.
                Unregistered?.Invoke(tank);
            }
        }
    }
}
