// Stand-in for UnityEngine.Networking (UNET) and UnityEngine.AddressableAssets: the one process is
// server, client and authority; addressable loads find what the stand-in game registered at an
// address (StandIn.Assets) and null elsewhere.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active => true;
        /// <summary>Spawning is local: the object is already in the one scene.</summary>
        public static void Spawn(GameObject obj) { }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public bool localPlayerAuthority;
    }

    public class NetworkTransform : MonoBehaviour { }

    /// <summary>Writer and reader share one buffer of values, in order.</summary>
    public class NetworkWriter
    {
        internal readonly Queue<object> values = new Queue<object>();
        public void Write(Vector3 value) => values.Enqueue(value);
    }

    public class NetworkReader
    {
        private readonly Queue<object> values;
        public Vector3 ReadVector3() => (Vector3)values.Dequeue();
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        public T WaitForCompletion() => Result;
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T> { Result = StandIn.Assets.Find<T>(key as string) };
    }

    public class AssetReference
    {
        public string AssetGUID { get; }
        public AssetReference(string guid) { AssetGUID = guid; }
    }

    public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace StandIn
{
    /// <summary>The stand-in game's asset addresses: what it registers is what loads find.</summary>
    public static class Assets
    {
        private static readonly Dictionary<string, UnityEngine.Object> byAddress = new Dictionary<string, UnityEngine.Object>();
        public static void Register(string address, UnityEngine.Object asset) { byAddress[address] = asset; }
        public static T Find<T>(string address) where T : UnityEngine.Object =>
            address != null && byAddress.TryGetValue(address, out UnityEngine.Object o) && o is T t && t ? t : null;
    }
}
