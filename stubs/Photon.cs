// Stand-in for Photon PUN, the game's networking: one client and no server. Room and master client
// are settable; instantiation goes through the prefab pool, and an RPC runs only where its target
// includes this client, buffered calls being kept for players who would join later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
namespace Photon.Realtime
{
    public sealed class Player { }
}
namespace Photon.Pun
{
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }
    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }
    public readonly struct PhotonMessageInfo(Player sender, PhotonView view)
    {
        public readonly Player Sender = sender;
        public readonly PhotonView photonView = view;
    }
    public static class PhotonNetwork
    {
        public static bool InRoom, OfflineMode;
        public static Player LocalPlayer = new(), MasterClient = LocalPlayer;
        public static bool IsMasterClient => OfflineMode || InRoom && MasterClient == LocalPlayer;
        public static IPunPrefabPool PrefabPool = new DefaultPool();
        public static readonly List<(PhotonView view, string method, object[] parameters)> BufferedRpcs = [];
        static int lastViewId;
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // Instantiation works here outside any room, whereas PUN refuses it with an error and
            // returns null unless in a room or offline.
            GameObject built = PrefabPool.Instantiate(prefabName, position, rotation);
            PhotonView view = built.GetComponent<PhotonView>();
            // View IDs here count up from 1, whereas PUN builds them from the owner's actor
            // number, so the first player's views start at 1001.
            view.ViewID = ++lastViewId;
            view.InstantiationData = data;
            built.SetActive(true);
            foreach (IPunInstantiateMagicCallback callback in built.parts.OfType<IPunInstantiateMagicCallback>().ToArray())
                callback.OnPhotonInstantiate(new(LocalPlayer, view));
            return built;
        }
        /// <summary>
        /// Destroy here leaves the view's calls in BufferedRpcs, whereas PUN also clears the
        /// buffered RPCs of an object it destroys.
        /// </summary>
        public static void Destroy(PhotonView view) => PrefabPool.Destroy(view.gameObject);
    }
    /// <summary>Builds a resource by its name, inactive, as PUN's own pool does.</summary>
    sealed class DefaultPool : IPunPrefabPool
    {
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject built = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(prefabId), position, rotation);
            built.SetActive(false);
            return built;
        }
        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public object[] InstantiationData;
        public List<Component> ObservedComponents;
        public ViewSynchronization Synchronization;
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered) PhotonNetwork.BufferedRpcs.Add((this, methodName, parameters));
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            foreach (MonoBehaviour part in gameObject.parts.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo method = part.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || !method.IsDefined(typeof(PunRPC))) continue;
                method.Invoke(part, method.GetParameters().Length > parameters.Length ? [.. parameters, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, this)] : parameters);
            }
        }
    }
    public class PhotonTransformView : MonoBehaviour { }
}
