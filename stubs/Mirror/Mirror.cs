// Stand-in for the Mirror networking library, host mode only, not the library itself: the server and
// the one local client run in one process. Commands and RPCs called in-process run their bodies, and
// since no code is woven, NetworkManager's LateUpdate runs a sync pass that calls SyncVar hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }
    public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    public class ClientRpcAttribute : Attribute { }
    public class ClientAttribute : Attribute { }
    public class ServerAttribute : Attribute { }

#pragma warning disable CS0660, CS0661
    public class NetworkConnectionToClient
    {
        public NetworkIdentity identity { get; internal set; }

        // A command's sender arrives null in-process: null stands for the local connection.
        public static bool operator ==(NetworkConnectionToClient a, NetworkConnectionToClient b) =>
            ReferenceEquals(a ?? NetworkServer.localConnection, b ?? NetworkServer.localConnection);
        public static bool operator !=(NetworkConnectionToClient a, NetworkConnectionToClient b) => !(a == b);
    }
#pragma warning restore CS0660, CS0661

    public class NetworkIdentity : MonoBehaviour
    {
        internal bool spawned => NetworkServer.spawned.Contains(this);
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        /// <summary>
        /// Sets the owner with no checks; Mirror's AssignClientAuthority returns a bool and refuses
        /// when not on the server or when another connection already owns the object.
        /// </summary>
        public void AssignClientAuthority(NetworkConnectionToClient conn) => connectionToClient = conn;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        readonly Dictionary<FieldInfo, object> synced = new Dictionary<FieldInfo, object>();

        public NetworkIdentity netIdentity => GetComponentInParent<NetworkIdentity>();
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;
        public bool isServer => NetworkServer.active && netIdentity?.spawned == true;
        public bool isOwned => connectionToClient is { } connection && ReferenceEquals(connection, NetworkServer.localConnection);
        public bool isLocalPlayer => isOwned && connectionToClient.identity == netIdentity;

        public virtual void OnStartClient() { }

        // Compares each [SyncVar] field with what it saw last and calls the hook (old, new) on a change.
        internal void SyncVars()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var syncVar = field.GetCustomAttribute<SyncVarAttribute>();
                if (syncVar == null) continue;
                object value = field.GetValue(this);
                if (synced.TryGetValue(field, out object old) && !Equals(old, value) && syncVar.hook != null)
                    GetType().GetMethod(syncVar.hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, new[] { old, value });
                synced[field] = value;
            }
        }
    }

    public static class NetworkServer
    {
        internal static readonly List<NetworkIdentity> spawned = new List<NetworkIdentity>();
        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }

        // The host is a client too, so a spawned object's OnStartClient runs here.
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity.spawned) return;
            spawned.Add(identity);
            foreach (NetworkBehaviour behaviour in obj.GetComponentsInChildren<NetworkBehaviour>())
            {
                behaviour.SyncVars();
                behaviour.OnStartClient();
            }
        }

        public static void Destroy(GameObject obj)
        {
            spawned.Remove(obj.GetComponent<NetworkIdentity>());
            UnityEngine.Object.Destroy(obj);
        }

        // Only StartHost calls it, with a fresh connection.
        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            conn.identity = identity;
            identity.connectionToClient = conn;
            Spawn(player);
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
    }

    public static class NetworkTime
    {
        public static double localTime => Time.timeAsDouble;
    }

    public class NetworkManager : MonoBehaviour
    {
        public GameObject playerPrefab;
        public static List<Transform> startPositions = new List<Transform>();

        public void StartHost()
        {
            NetworkServer.active = NetworkClient.active = true;
            NetworkServer.spawned.Clear();
            NetworkServer.localConnection = new NetworkConnectionToClient();
            // An empty startPositions list throws here, whereas Mirror spawns the player at the
            // prefab's own pose when it has no start position.
            Transform start = startPositions[0];
            NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, Instantiate(playerPrefab, start.position, start.rotation));
        }

        void LateUpdate()
        {
            NetworkServer.spawned.RemoveAll(identity => !identity);
            foreach (NetworkIdentity identity in NetworkServer.spawned.ToList())
                foreach (NetworkBehaviour behaviour in identity.GetComponentsInChildren<NetworkBehaviour>())
                    behaviour.SyncVars();
        }
    }

    public interface Capture
    {
        double timestamp { get; set; }
        void DrawGizmo();
    }

    public struct LagCompensationSettings
    {
        public float captureInterval;
        public LagCompensationSettings() { captureInterval = 0.1f; }
    }

    public static class LagCompensation
    {
        // Keeps at most historyLimit captures, the oldest out first.
        public static void Insert<T>(Queue<KeyValuePair<double, T>> history, int historyLimit, double timestamp, T capture) where T : Capture
        {
            while (history.Count >= historyLimit) history.Dequeue();
            history.Enqueue(new KeyValuePair<double, T>(timestamp, capture));
        }
    }
}
