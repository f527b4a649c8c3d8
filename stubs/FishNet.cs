/*
 * Stand-in for FishNet networking: only the members the mod and the example call. The host
 * switches IsServerStarted; spawning only marks network objects, and a despawn unmarks them and
 * destroys the object, as a server does. SyncTimer counts down with game time.
 */
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static bool IsServerStarted { get; set; }
        public static Managing.Server.ServerManager ServerManager { get; } = new Managing.Server.ServerManager();
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        public void Spawn(GameObject go) { Mark(go, true); }
        public void Despawn(GameObject go) { Mark(go, false); UnityEngine.Object.Destroy(go); }

        private static void Mark(GameObject go, bool spawned)
        {
            FishNet.Object.NetworkObject no = go.GetComponent<FishNet.Object.NetworkObject>();
            if (no != null) no.IsSpawned = spawned;
            foreach (Transform child in go.transform.Children) Mark(child.gameObject, spawned);
        }
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour { public bool IsSpawned { get; internal set; } }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned { get { NetworkObject no = GetComponent<NetworkObject>(); return no != null && no.IsSpawned; } }
    }
}

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        public T Value { get; set; }
        public SyncVar(T value = default) { Value = value; }
    }

    public class SyncTimer
    {
        private float _end;
        public float Remaining => Mathf.Max(0f, _end - Time.time);
        public void StartTimer(float seconds) { _end = Time.time + seconds; }
    }
}
