/*
 * Defines three server-to-client messages and both ends of each: the Send methods write fields
 * through the mod context, and Register installs client handlers that read them back and hand each
 * entity's id, position and yaw to TozoClient.Instance. The payload carries field values only, so
 * the read order in each handler must match the write order in its Send method. Register must run
 * on load, before any message arrives.
 */
using System.Collections.Generic;
using AGD.ModAPI;
using UnityEngine;

namespace TozoDestructo
{
    // Server -> client messages:
    //   "spawn"  : int id, Vector3 pos, float yaw
    //   "state"  : int count, then (int id, Vector3 pos, float yaw) x count
    //   "remove" : int id
    internal static class Network
    {
        private const string MsgSpawn = "spawn";
        private const string MsgState = "state";
        private const string MsgRemove = "remove";

        public static void Register(IModContext context)
        {
            var net = context.Network;

            // The fields are read even when no client instance exists, so the reader is still
            // consumed and the values are dropped.
            net.RegisterClientHandler(MsgSpawn, r =>
            {
                int id = r.ReadInt();
                Vector3 pos = r.ReadVector3();
                float yaw = r.ReadFloat();
                TozoClient.Instance?.OnSpawn(id, pos, yaw);
            });

            net.RegisterClientHandler(MsgState, r =>
            {
                // A count of 2, for example, is followed by two id/position/yaw triples, and each
                // is handed on one at a time.
                int count = r.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    int id = r.ReadInt();
                    Vector3 pos = r.ReadVector3();
                    float yaw = r.ReadFloat();
                    TozoClient.Instance?.OnState(id, pos, yaw);
                }
            });

            net.RegisterClientHandler(MsgRemove, r =>
            {
                int id = r.ReadInt();
                TozoClient.Instance?.OnRemove(id);
            });
        }

        public static void SendSpawn(int id, Vector3 pos, float yaw)
        {
            TozoMod.Context?.Network.SendToClients(MsgSpawn, w =>
            {
                w.WriteInt(id);
                w.WriteVector3(pos);
                w.WriteFloat(yaw);
            }, true, true);
        }

        public static void SendStates(List<State> states)
        {
            // An empty list sends nothing, so clients never get a zero-count state message.
            if (states.Count == 0)
            {
                return;
            }

            TozoMod.Context?.Network.SendToClients(MsgState, w =>
            {
                w.WriteInt(states.Count);
                foreach (var state in states)
                {
                    w.WriteInt(state.Id);
                    w.WriteVector3(state.Position);
                    w.WriteFloat(state.Yaw);
                }
            }, false, true);
        }

        public static void SendRemove(int id)
        {
            TozoMod.Context?.Network.SendToClients(MsgRemove, w => w.WriteInt(id), true, true);
        }

        public struct State
        {
            public int Id;
            public Vector3 Position;
            public float Yaw;
        }
    }
}
