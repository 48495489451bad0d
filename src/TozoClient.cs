/*
 * Keeps one floating image for each id the server announces. The network handlers create, move and
 * remove these images, and each frame the image eases toward the last received position and yaw
 * while its body bobs. A spawn for a known id acts as a state update, and a state for an unknown
 * id spawns one, so a missed spawn or messages out of order do not break tracking. Any view not
 * heard from for three seconds is removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TozoDestructo
{
    internal class TozoClient : MonoBehaviour
    {
        private const float FollowSharpness = 12f;
        private const float BobHeight = 0.12f;
        private const float BobSpeed = 2.5f;
        private const float StaleTimeout = 3f;

        public static TozoClient Instance { get; private set; }

        private readonly Dictionary<int, View> _views = new Dictionary<int, View>();
        private readonly List<int> _toRemove = new List<int>();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            ClearAll();
            // Clear the static reference only if it still points here, so a newer instance is not
            // unset.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void OnSpawn(int id, Vector3 pos, float yaw)
        {
            if (_views.ContainsKey(id))
            {
                OnState(id, pos, yaw);
                return;
            }

            var root = new GameObject("Tozo_" + id);
            root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));

            // The image sits on a child, so the bob offset in Update moves only the child and does
            // not fight the root's smoothing.
            var body = new GameObject("Body").transform;
            body.SetParent(root.transform, false);
            var quad = Visuals.CreateQuad(body, 1.9f, "Image");
            quad.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            _views[id] = new View
            {
                Root = root,
                Body = body,
                NetPosition = pos,
                NetYaw = yaw,
                LastHeard = Time.time,
                BobPhase = Random.value * Mathf.PI * 2f
            };
        }

        public void OnState(int id, Vector3 pos, float yaw)
        {
            if (!_views.TryGetValue(id, out var view))
            {
                OnSpawn(id, pos, yaw);
                return;
            }

            view.NetPosition = pos;
            view.NetYaw = yaw;
            view.LastHeard = Time.time;
        }

        public void OnRemove(int id)
        {
            if (_views.TryGetValue(id, out var view))
            {
                if (view.Root)
                {
                    Destroy(view.Root);
                }
                _views.Remove(id);
            }
        }

        // Round changed: nothing should survive it.
        public void ClearAll()
        {
            foreach (var view in _views.Values)
            {
                if (view.Root)
                {
                    Destroy(view.Root);
                }
            }
            _views.Clear();
        }

        private void Update()
        {
            // Exponential smoothing that does not depend on frame rate: at 60 fps, 1 - e^(-12/60)
            // closes about 0.18 of the remaining gap each frame.
            float follow = 1f - Mathf.Exp(-FollowSharpness * Time.deltaTime);

            _toRemove.Clear();
            foreach (var pair in _views)
            {
                var view = pair.Value;
                // Unity's null check also catches a Root destroyed elsewhere. Ids are collected
                // and removed after the loop because removing from the dictionary while
                // enumerating it would throw.
                if (view.Root == null || Time.time - view.LastHeard > StaleTimeout)
                {
                    _toRemove.Add(pair.Key);
                    continue;
                }

                var t = view.Root.transform;
                t.position = Vector3.Lerp(t.position, view.NetPosition, follow);
                t.rotation = Quaternion.Slerp(t.rotation, Quaternion.Euler(0f, view.NetYaw, 0f), follow);

                // The amplitude is 0.12 units and the period about 2.5 seconds; the random phase
                // keeps views out of step with each other.
                float bob = Mathf.Sin(Time.time * BobSpeed + view.BobPhase) * BobHeight;
                view.Body.localPosition = new Vector3(0f, bob, 0f);
            }

            foreach (var id in _toRemove)
            {
                OnRemove(id);
            }
        }

        /// <summary>
        /// A class rather than a struct, so edits to the instance fetched in OnState are stored in
        /// the dictionary.
        /// </summary>
        private class View
        {
            public GameObject Root;
            public Transform Body;
            public Vector3 NetPosition;
            public float NetYaw;
            public float LastHeard;
            public float BobPhase;
        }
    }
}
