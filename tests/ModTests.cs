/*
 * Exercises the cart charging station plugin inside the game's scene. The static constructor
 * writes a config with a price of 7 and starts the plugin once. Each test then calls Shop to begin
 * a new run and reach the shop, which returns the ExpansionItem batteries the plugin placed. Carry
 * and Next move batteries to the checkout or advance a level, and each steps Engine for a fixed
 * time so the plugin's per-frame work can run. RunManager, PhotonNetwork, RunState and the Plugin
 * settings are static and shared, so tests that change a setting restore it in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
// Harmony patches once per process: the plugin starts once and the game's state is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace CartChargingStation.Tests;

public class ModTests
{
    /// <summary>
    /// The path is relative to the working directory, where the loader looks for its config.
    /// </summary>
    const string ConfigPath = "BepInEx/config/cartchargingstation.cfg";
    static int P => Plugin.Price.Value;
    /// <summary>
    /// Runs once, before any test. The file must exist before Chainloader.Start so the plugin reads
    /// Price = 7; the other keys are left for the plugin to write back with their defaults.
    /// </summary>
    static ModTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(ConfigPath, "[Shop]\nPrice = 7\n");
        Chainloader.Start(typeof(Plugin).Assembly);
    }
    /// <summary>A new run, and on to the shop; returns the batteries placed.</summary>
    static ExpansionItem[] Shop(bool multiplayer = false, bool inRoom = false, bool master = true)
    {
        // Set before the level change so stocking sees whether this client is in a room and is
        // master. A new player as master makes the local player a non-master.
        RunManager.Multiplayer = multiplayer; PhotonNetwork.InRoom = inRoom;
        PhotonNetwork.MasterClient = master ? PhotonNetwork.LocalPlayer : new();
        // ResetProgress clears run state; the TestItems test checks that it empties
        // RunState.Pending and TestGranted.
        RunManager.ResetProgress(); RunManager.Current = Level.Level; RunManager.ChangeLevel();
        // 1.5 seconds gives the plugin time to stock the shelf after the level loads.
        Engine.Run(1.5f);
        return Items();
    }
    /// <summary>
    /// Finds every live battery, banked or on sale, so counts drop as bought batteries are
    /// destroyed.
    /// </summary>
    static ExpansionItem[] Items() => Object.FindObjectsOfType<ExpansionItem>();
    /// <summary>
    /// Tests assume the shop has one extraction point and take the first found.
    /// </summary>
    static ExtractionPoint Checkout => Object.FindObjectsOfType<ExtractionPoint>()[0];
    static void Carry(params ExpansionItem[] items)
    {
        // Placing a battery at the checkout's room volume puts it inside that volume; the half
        // second lets the cost be recounted.
        foreach (ExpansionItem item in items) item.transform.position = Checkout.roomVolume.transform.position;
        Engine.Run(.5f);
    }
    static void Next() { RunManager.ChangeLevel(); Engine.Run(1); }

    [Fact]
    public void LoaderReadsAndWritesSettingsAndPatches()
    {
        Assert.Equal(7, P);
        string file = File.ReadAllText(ConfigPath);
        Assert.Contains("ShopCount = 5", file); Assert.Contains("TestItems = false", file);
        // Counts patched methods across every Harmony instance in the process.
        Assert.Equal(14, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void ShopStocksShelfBesideCheckout()
    {
        ExpansionItem[] items = Shop();
        Assert.Equal(5, items.Length);
        // Each battery must be on sale at P and lie within 4 units of the checkout.
        Assert.All(items, item => Assert.True(item.ForSale && item.PriceK == P && (item.transform.position - Checkout.transform.position).magnitude < 4));
        Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), part => part.gameObject.name == "Cart Expansion Shelf" && part.transform.parent == Checkout.transform);
        // Stocked batteries alone do not make ShopHasItems true; only carried ones do.
        Assert.False(Checkout.ShopHasItems());
    }

    [Fact]
    public void PriceShownForHeldBatteryOnSaleOnly()
    {
        ExpansionItem[] items = Shop();
        PhysGrabber player = Object.FindObjectsOfType<PhysGrabber>()[0];
        WorldSpaceUIValue display = WorldSpaceUIValue.instance;
        // The player looks at one battery while holding another, and the display must follow the
        // held one.
        player.currentlyLookingAtPhysGrabObject = items[0].GetComponent<PhysGrabObject>();
        player.grabbed = true; player.grabbedPhysGrabObject = items[1].GetComponent<PhysGrabObject>();
        player.ShowValue();
        Assert.True(display.target == player.grabbedPhysGrabObject && display.value == P && display.cost);
        display.target = null;
        // The target was cleared first, so the final null shows that neither a visible cursor nor
        // a battery no longer on sale sets a price display.
        Cursor.visible = true; player.ShowValue(); Cursor.visible = false;
        items[1].ForSale = false; player.ShowValue();
        Assert.Null(display.target);
    }

    [Fact]
    public void CheckoutCountsBatteriesAndAddsTheirCost()
    {
        ExpansionItem[] items = Shop();
        Carry(items[0], items[1]);
        Assert.True(Checkout.ShopHasItems());
        // With P = 7, two carried batteries give a cost of 14.
        Assert.Equal(2 * P, ShopManager.instance.totalCost);
    }

    [Fact]
    public void OnlyTheCheckoutOrAnExtractionVolumeCounts()
    {
        ExpansionItem[] items = Shop();
        // One extraction volume at x = 10 and one plain room volume at x = -10.
        foreach (var (x, extraction) in new[] { (10f, true), (-10f, false) })
        {
            // The RoomVolume layer is needed so volume checks find these triggers.
            GameObject room = new("Room") { layer = LayerMask.NameToLayer("RoomVolume") };
            room.AddComponent<BoxCollider>().isTrigger = true;
            room.AddComponent<RoomVolume>().Extraction = extraction;
            room.transform.position = new(x, 1, 0);
        }
        items[0].transform.position = new(10, 1, 0);
        items[1].transform.position = new(-10, 1, 0);
        // This battery lies in no volume. Only the extraction volume and the checkout count, so
        // with item 3 the cost is 2 * P.
        items[2].transform.position = new(0, 1, -10);
        Carry(items[3]);
        Assert.Equal(2 * P, ShopManager.instance.totalCost);
    }

    [Fact]
    public void ReceiptGetsOneLineForTheBatteries()
    {
        Carry(Shop()[..3]);
        PunManager receipt = PunManager.instance;
        // The game sends one 10-unit line. The plugin adds one line for all three batteries, 21 at
        // P = 7, for a total of 31.
        receipt.UpdateShoppingListRPC(10, ["Health pack"], [10], default);
        Assert.Equal(["Health pack", "Cart capacity expansion x3"], receipt.receiptNames);
        Assert.Equal([10, 3 * P], receipt.receiptAmounts);
        Assert.Equal(10 + 3 * P, receipt.receiptTotal);
    }

    [Fact]
    public void PurchaseIsAllOrNothing()
    {
        ExpansionItem[] items = Shop();
        Carry(items[0], items[1]);
        // One short of the cost: nothing is charged, no battery is removed and none is pending.
        RunManager.Currency = 2 * P - 1;
        Checkout.OnShopClick(); Engine.Run(1);
        Assert.True(RunManager.Currency == 2 * P - 1 && Items().Length == 5 && RunState.Pending == 0);
        RunManager.Currency = 100;
        Checkout.OnShopClick(); Engine.Run(1);
        // With 100 and P = 7, 86 is left, three batteries remain and two wait for the next level.
        Assert.True(RunManager.Currency == 100 - 2 * P && Items().Length == 3 && RunState.Pending == 2);
    }

    [Fact]
    public void BoughtBatteriesWaitInTheTruckOncePerLevel()
    {
        ExpansionItem[] items = Shop();
        Carry(items[0], items[1]);
        RunManager.Currency = 100;
        Checkout.OnShopClick(); Engine.Run(1);
        int generation = RunState.Generation;
        // A level change bumps Generation once. The bought batteries then reappear banked, not for
        // sale and priced 0.
        Next();
        Assert.Equal(generation + 1, RunState.Generation);
        Assert.All(Items(), item => Assert.True(item.Banked && !item.ForSale && item.PriceK == 0));
        Assert.Equal(2, Items().Length);
        // A second level keeps two batteries, not four, so banked ones spawn once.
        Next();
        Assert.Equal(2, Items().Length);
    }

    [Fact]
    public void TestItemsGrantedOncePerRunWithHandgun()
    {
        // Restored in finally, since later tests expect no test items.
        Plugin.TestItems.Value = true;
        try
        {
            Shop(); Next();
            Assert.Equal(5, Items().Length);
            // The grant adds exactly one handgun.
            Assert.Single(Object.FindObjectsOfType<PhysGrabObject>(), grab => grab.gameObject.name == "Item Gun Handgun(Clone)");
            // Another level must not grant the items a second time.
            Next();
            Assert.Equal(5, Items().Length);
            RunManager.ResetProgress();
            Assert.True(RunState.Pending == 0 && !RunState.TestGranted);
        }
        finally { Plugin.TestItems.Value = false; }
    }

    [Fact]
    public void BatteriesAreIndestructibleAndSkipImpacts()
    {
        PhysGrabObjectImpactDetector battery = Shop()[0].GetComponent<PhysGrabObjectImpactDetector>(),
            gun = Object.Instantiate(Resources.Load<GameObject>("Items/Item Gun Handgun"), Vector3.zero, Quaternion.identity).GetComponent<PhysGrabObjectImpactDetector>();
        // Batteries get the largest timer so they never break.
        Assert.Equal(float.MaxValue, battery.GetComponent<PhysGrabObject>().indestructibleTimer);
        // The same heavy impact damages the gun but not the battery, so the skip applies to
        // batteries only.
        battery.ImpactHeavyRPC(1, Vector3.zero, default); gun.ImpactHeavyRPC(1, Vector3.zero, default);
        Assert.True(battery.damage == 0 && gun.damage > 0);
    }

    /// <summary>
    /// Passes every call to the wrapped pool and records destroyed objects; Inner is kept so the
    /// test can put the original pool back.
    /// </summary>
    sealed class Recorder(IPunPrefabPool inner) : IPunPrefabPool
    {
        internal readonly IPunPrefabPool Inner = inner;
        internal readonly List<GameObject> Destroyed = [];
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) => Inner.Instantiate(prefabId, position, rotation);
        public void Destroy(GameObject gameObject) { Destroyed.Add(gameObject); Inner.Destroy(gameObject); }
    }

    [Fact]
    public void MasterStocksThroughPhotonAndConsumesThroughIt()
    {
        ExpansionItem[] items = Shop(multiplayer: true, inRoom: true);
        // Six views, five of them on the batteries.
        Assert.Equal(6, Object.FindObjectsOfType<PhotonView>().Length);
        // The instantiation data ends with the price.
        Assert.All(items, item => Assert.Equal([null, null, null, true, false, P], item.GetComponent<PhotonView>().InstantiationData));
        Carry(items[0]);
        RunManager.Currency = 100;
        Recorder pool = new(PhotonNetwork.PrefabPool);
        PhotonNetwork.PrefabPool = pool;
        try { Checkout.OnShopClick(); Engine.Run(1); }
        finally { PhotonNetwork.PrefabPool = pool.Inner; }
        // The bought battery must be destroyed through the Photon pool, and nothing else.
        Assert.Equal([items[0].gameObject], pool.Destroyed);
        Assert.True(RunManager.Currency == 100 - P && Items().Length == 4);
    }

    [Fact]
    public void NonMasterPlacesNothingButTracksTheCheckout()
    {
        Assert.Empty(Shop(multiplayer: true, inRoom: true, master: false));
        // The master's battery arrives here through the pool.
        PhotonNetwork.Instantiate("CartChargingStation/Battery", Checkout.roomVolume.transform.position, Quaternion.identity, 0, [null, null, null, true, false, 9]);
        // An empty game receipt still counts the battery in the checkout: total 9.
        PunManager.instance.UpdateShoppingListRPC(0, [], [], default);
        Assert.Equal(9, PunManager.instance.receiptTotal);
    }

    [Fact]
    public void StockWaitsForTheRoomAndOtherPrefabsReachThePreviousPool()
    {
        // Without a room, nothing is stocked until InRoom turns true.
        Assert.Empty(Shop(multiplayer: true));
        PhotonNetwork.InRoom = true; Engine.Run(.5f);
        Assert.Equal(5, Items().Length);
        // Non-battery prefabs still reach the previous pool and spawn as usual.
        GameObject gun = PhotonNetwork.Instantiate("Items/Item Gun Handgun", Vector3.zero, Quaternion.identity);
        Assert.Equal("Item Gun Handgun(Clone)", gun.name);
    }

    [Fact]
    public void PriceChangeRepricesBatteriesOnSaleAndTheCost()
    {
        ExpansionItem[] items = Shop();
        Carry(items[0]);
        items[1].ForSale = false;
        try
        {
            // Only batteries still on sale follow the new price; items[1] keeps 7, and the cost
            // becomes 11.
            Plugin.Price.Value = 11;
            Assert.True(items[0].PriceK == 11 && items[1].PriceK == 7 && ShopManager.instance.totalCost == 11);
        }
        finally { Plugin.Price.Value = 7; }
    }

    [Fact]
    public void MasterSendsPriceBufferedAndOnlyMasterPricesAreTaken()
    {
        PhotonView view = Shop(multiplayer: true, inRoom: true)[0].GetComponent<PhotonView>();
        // The change must go out as a buffered RPC carrying 12.
        try { Plugin.Price.Value = 12; }
        finally { Plugin.Price.Value = 7; }
        Assert.Contains(PhotonNetwork.BufferedRpcs, rpc => rpc.view == view && rpc.method == "ReceiveExpansionPrice" && (int)rpc.parameters[0] == 12);
        // With another player as master, an incoming price is ignored and 7 stays.
        PhotonNetwork.MasterClient = new();
        view.RPC("ReceiveExpansionPrice", RpcTarget.All, 3);
        Assert.Equal(7, view.GetComponent<ExpansionItem>().PriceK);
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
        view.RPC("ReceiveExpansionPrice", RpcTarget.All, 3);
        Assert.Equal(3, view.GetComponent<ExpansionItem>().PriceK);
    }
}
