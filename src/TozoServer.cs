/*
 * Runs the server side of the summoned Tozo. A throw of the registered Tozo item creates a record
 * that targets a random living player other than the thrower, places it 20 units from that player
 * in a random direction and sends a spawn. Each Update turns and moves every record toward its
 * target at 3 units a second. A record within 1 unit explodes with radius 4, and a record whose
 * target is gone or dead is dropped; removals are sent first, then the states of the records that
 * remain. Awake reads TozoMod.Context, so the context must be set before this component is added.
 */
using System.Collections.Generic;
using AGD.ModAPI;
using DisputeLib;
using UnityEngine;

namespace TozoDestructo
{
    internal class TozoServer : MonoBehaviour
    {
        private const float SpawnDistance = 20f;
        private const float Speed = 3f;
        private const float ReachDistance = 1f;
        private const float BlastRadius = 4f;

        /// <summary>
        /// Awake sets this and OnDestroy clears it only while it still points here, so destroying
        /// an older server never clears a newer one.
        /// </summary>
        public static TozoServer Instance { get; private set; }

        /// <summary>
        /// Keys come from _nextId and start at 1. ClearAll empties the map but keeps the counter,
        /// so an id is never reused while this component lives.
        /// </summary>
        private readonly Dictionary<int, Tozo> _tozos = new Dictionary<int, Tozo>();
        /// <summary>
        /// Both lists are cleared and refilled on every Update. _toRemove is needed because
        /// removing from _tozos while enumerating it would throw.
        /// </summary>
        private readonly List<Network.State> _states = new List<Network.State>();
        private readonly List<int> _toRemove = new List<int>();
        private int _nextId;

        private void Awake()
        {
            Instance = this;
            // Must be undone with the same handler in OnDestroy, or the context keeps calling a
            // destroyed server.
            TozoMod.Context.Events.OnItemThrown += OnItemThrown;
        }

        private void OnDestroy()
        {
            TozoMod.Context.Events.OnItemThrown -= OnItemThrown;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnItemThrown(ItemThrownEvent e)
        {
            // TozoItem is null when registration failed, and then no throw summons Tozo.
            if (TozoMod.TozoItem == null || e.Item != TozoMod.TozoItem)
            {
                return;
            }

            // He never chases the thrower.
            var opponents = GameSingleton.Instance.players.FindAll(p => p.alive && p.id != e.ThrowerId);
            // When there is no living opponent the throw does nothing, and no id is taken from the
            // counter.
            if (opponents.Count == 0)
            {
                return;
            }
            // The upper bound is exclusive, so the index is always valid.
            var target = opponents[Random.Range(0, opponents.Count)];

            // The angle lies in [0, 2π) and the offset is flat on y. For example, angle 0 with the
            // target at (30, 0, 0) gives a spawn at (50, 0, 0).
            float angle = Random.value * Mathf.PI * 2f;
            var tozo = new Tozo
            {
                TargetId = target.id,
                ThrowerId = e.ThrowerId,
                Position = target.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * SpawnDistance
            };
            // The spawn already faces the target; from (50, 0, 0) toward (30, 0, 0) the yaw is
            // -90.
            tozo.Yaw = YawTowards(tozo.Position, target.position);
            int id = ++_nextId;
            _tozos[id] = tozo;
            Network.SendSpawn(id, tozo.Position, tozo.Yaw);
        }

        // Round changed: nothing should survive it.
        public void ClearAll()
        {
            _tozos.Clear();
        }

        private void Update()
        {
            _states.Clear();
            _toRemove.Clear();
            foreach (var pair in _tozos)
            {
                var tozo = pair.Value;
                var target = GameSingleton.Instance.players.Find(p => p.id == tozo.TargetId);
                // A target that is missing from the player list, or dead from another cause, ends
                // the chase with a removal and no blast.
                if (target == null || !target.alive)
                {
                    _toRemove.Add(pair.Key);
                    continue;
                }

                tozo.Yaw = YawTowards(tozo.Position, target.position);
                // The step is capped at the remaining distance. At 1/30 s a step is 0.1, so from
                // 20 units away it takes about 190 frames to come within reach.
                tozo.Position = Vector3.MoveTowards(tozo.Position, target.position, Speed * Time.deltaTime);
                if (Vector3.Distance(tozo.Position, target.position) <= ReachDistance)
                {
                    // The blast hits everyone near it, the thrower too.
                    GameSingleton.Instance.Explode(tozo.Position, BlastRadius, tozo.ThrowerId);
                    _toRemove.Add(pair.Key);
                    continue;
                }
                // Only records that survive this frame are in the state list.
                _states.Add(new Network.State { Id = pair.Key, Position = tozo.Position, Yaw = tozo.Yaw });
            }

            foreach (var id in _toRemove)
            {
                _tozos.Remove(id);
                Network.SendRemove(id);
            }
            // Sent on every Update, even when the list is empty.
            Network.SendStates(_states);
        }

        private static float YawTowards(Vector3 from, Vector3 to)
        {
            // The arguments are x then z, so a yaw of 0 faces +z and 90 faces +x.
            return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
        }

        private class Tozo
        {
            public int TargetId;
            public int ThrowerId;
            public Vector3 Position;
            public float Yaw;
        }
    }
}
