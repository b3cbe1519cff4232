/*
 * Holds an expansion battery object's sale flag, banked flag, upgrade kind and price in thousands.
 * These values come from Photon instantiation data. Objects for sale register with ExpansionShop
 * there and unregister when destroyed. Price changes are sent by the acting client and accepted
 * only from the master client.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace CartChargingStation;

sealed class ExpansionItem : MonoBehaviour, IPunInstantiateMagicCallback
{
    internal bool ForSale, Banked;
    internal UpgradeKind Kind;
    internal int PriceK;
    bool _consumed;

    /// <summary>
    /// Repeat calls return false, so the pending count drops and the object is destroyed at most
    /// once per instance.
    /// </summary>
    internal bool Consume()
    {
        if (_consumed) return false;
        _consumed = true;
        if (Banked)
        {
            ref int pending = ref RunState.PendingOf(Kind);
            // The pending count is clamped so it never goes below zero.
            pending = Math.Max(0, pending - 1);
        }
        // A networked destroy is used only for a view with a positive id in an online room.
        // Otherwise the object is deactivated and destroyed locally.
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && TryGetComponent<PhotonView>(out var view) && view.ViewID > 0) PhotonNetwork.Destroy(view);
        else { gameObject.SetActive(false); Destroy(gameObject); }
        return true;
    }

    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        var data = info.photonView.InstantiationData;
        // Anything other than exactly seven entries of these types leaves the defaults in place,
        // and the item is never tracked for sale. Slots 0–2 are not read here.
        if (data is not { Length: 7 }
            || data[3] is not bool forSale || data[4] is not bool banked || data[5] is not int price
            || data[6] is not int and not bool)
            return;

        ForSale = forSale;
        Banked = banked;
        PriceK = price;
        // Slot 6 is either a kind number or a bool, where true means Compression and false means
        // Battery.
        Kind = data[6] is int kind ? (UpgradeKind)kind : (bool)data[6] ? UpgradeKind.Compression : UpgradeKind.Battery;
        if (ForSale) ExpansionShop.TrackSale(this);
        ExpansionShop.ProtectBattery(gameObject);
    }

    internal void SetPrice(int price)
    {
        PriceK = price;
        // A buffered RPC means players who join later also receive the latest price.
        if (ChargingFeature.Multiplayer() && NetworkSession.CanAct && TryGetComponent<PhotonView>(out var view) && view.ViewID > 0)
            view.RPC(nameof(ReceiveExpansionPrice), RpcTarget.OthersBuffered, price);
    }

    [PunRPC] void ReceiveExpansionPrice(int price, PhotonMessageInfo info)
    {
        // Negative prices, and prices from any sender other than the master client, are ignored.
        if (ForSale && price >= 0 && info.Sender == PhotonNetwork.MasterClient) PriceK = price;
    }

    void OnDestroy() => ExpansionShop.UntrackSale(this);
}
