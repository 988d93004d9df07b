/*
 * Represents an item that can be consumed once and may be on sale with a price kept in sync from
 * the master client. Photon instantiation data sets its flags and registers it with ExpansionShop,
 * and destroying it unregisters it.
 */
using System;
using Photon.Pun;
using UnityEngine;
namespace CartChargingStation;
internal sealed class ExpansionItem : MonoBehaviour, IPunInstantiateMagicCallback
{
    internal bool ForSale;

    internal bool Banked;

    internal int PriceK;

    private bool _consumed;
    /// <summary>
    /// Only the first call does anything and returns true, so a banked item lowers RunState.Pending
    /// at most once.
    /// </summary>
    internal bool Consume()
    {
        if (_consumed)
        {
            return false;
        }
        _consumed = true;
        if (Banked)
        {
            // Clamped at zero, so a Pending of 0 stays 0.
            RunState.Pending = Math.Max(0, RunState.Pending - 1);
        }
        // A networked view is removed through Photon so every client drops it; otherwise it is
        // destroyed locally.
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && TryGetComponent<PhotonView>(out var component) && component.ViewID > 0)
        {
            PhotonNetwork.Destroy(component);
        }
        else
        {
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
        }
        return true;
    }
    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        object[] instantiationData = info.photonView.InstantiationData;
        // Any length other than six or a wrong type leaves the defaults.
        if (instantiationData != null && instantiationData.Length == 6 && instantiationData[3] is bool forSale && instantiationData[4] is bool banked && instantiationData[5] is int price)
        {
            ForSale = forSale;
            Banked = banked;
            PriceK = price;
            if (ForSale)
            {
                ExpansionShop.TrackSale(this);
            }
            ExpansionShop.ProtectBattery(gameObject);
        }
    }
    internal void SetPrice(int price)
    {
        PriceK = price;
        if (Plugin.Multiplayer.Invoke() && NetworkSession.CanAct && TryGetComponent<PhotonView>(out var component) && component.ViewID > 0)
        {
            // Buffered, so players who join later still receive the last price.
            component.RPC("ReceiveExpansionPrice", RpcTarget.OthersBuffered, price);
        }
    }
    [PunRPC]
    private void ReceiveExpansionPrice(int price, PhotonMessageInfo info)
    {
        // Drops negative prices and any sender other than the master client.
        if (ForSale && price >= 0 && info.Sender == PhotonNetwork.MasterClient)
        {
            PriceK = price;
        }
    }
    private void OnDestroy()
    {
        ExpansionShop.UntrackSale(this);
    }
}
