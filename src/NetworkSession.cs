/*
 * Spawns the mod's shelf and batteries through Photon so that each client builds them locally.
 * Install replaces the prefab pool with one that handles those two ids and passes every other id,
 * and every destroy it did not build, to the pool it replaced. When Plugin.Multiplayer reports
 * false, Usable and CanAct are both true.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
namespace CartChargingStation;
/// <summary>Photon for the shelf and batteries: who may act, and their instantiation on every client.</summary>
internal static class NetworkSession
{
    const string BatteryId = "CartChargingStation/Battery", RackId = "CartChargingStation/Shelf";
    internal static bool Usable => !Plugin.Multiplayer.Invoke() || PhotonNetwork.InRoom;
    internal static bool CanAct => !Plugin.Multiplayer.Invoke() || PhotonNetwork.IsMasterClient;
    internal static IEnumerator WaitForRoom()
    {
        // Polls at most 50 times, 0.1 seconds apart, so it waits about five seconds and then ends
        // whether or not a room was joined.
        for (int frame = 0; frame < 50 && !Usable; frame++) yield return new WaitForSeconds(.1f);
    }
    internal static void SpawnRack(Vector3 position, Quaternion rotation) => PhotonNetwork.Instantiate(RackId, position, rotation);
    // Slots 0 to 2 stay empty; ExpansionItem.OnPhotonInstantiate reads 3 to 5.
    internal static GameObject SpawnBattery(Vector3 position, bool forSale, bool banked, int price) =>
        PhotonNetwork.Instantiate(BatteryId, position, Quaternion.identity, 0, [null, null, null, forSale, banked, price]);
    /// <summary>
    /// Spawns must come after this call, or the previous pool receives these ids.
    /// </summary>
    internal static void Install() => PhotonNetwork.PrefabPool = new Pool(PhotonNetwork.PrefabPool);
    /// <summary>Builds the mod's two prefabs on every client and hands all else to the pool it replaced.</summary>
    sealed class Pool(IPunPrefabPool previous) : IPunPrefabPool
    {
        /// <summary>
        /// Records the objects this pool made, so Destroy can tell them from objects the previous
        /// pool owns.
        /// </summary>
        readonly HashSet<GameObject> built = [];
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (prefabId != BatteryId && prefabId != RackId) return previous.Instantiate(prefabId, position, rotation);
            GameObject made = prefabId == BatteryId ? ExpansionShop.BuildBatteryPrefab(true) : ExpansionShop.BuildRack(true);
            made.transform.SetPositionAndRotation(position, rotation);
            built.Add(made);
            return made;
        }
        public void Destroy(GameObject gameObject)
        {
            // Remove both tests membership and drops the entry, so the set never keeps destroyed
            // objects.
            if (built.Remove(gameObject)) Object.Destroy(gameObject);
            else previous.Destroy(gameObject);
        }
    }
}
