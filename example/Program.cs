// Plays the host's part for one run: the loader starts the plugin, then the stand-in game goes
// through the shop, preparation and the next level. Arguments: batteries to carry, the run's funds.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

// Missing arguments fall back to three batteries and 100K. An argument that is not a whole number
// makes int.Parse throw before anything starts.
int carry = args.Length > 0 ? int.Parse(args[0]) : 3, funds = args.Length > 1 ? int.Parse(args[1]) : 100;
Chainloader.Start(Assembly.Load("CartChargingStation"));
RunManager.ResetProgress();
RunManager.Currency = funds;
// This is queried afresh on each call, so it counts only batteries whose objects are active and
// not destroyed at that moment.
PhysGrabObject[] Batteries() => [.. UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Where(grab => grab.gameObject.name == "Cart Capacity Expansion")];
void Print(string what) => Console.WriteLine($"== {what}");

// RunManager.Current starts at Level, so this first change opens the shop scene.
RunManager.ChangeLevel();
Engine.Run(1.5f);
ExtractionPoint checkout = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>()[0];
MeshFilter shelf = UnityEngine.Object.FindObjectsOfType<MeshFilter>().First(part => part.gameObject.name == "Cart Expansion Shelf");
Print($"Shop: shelf at {shelf.transform.position}, checkout at {checkout.transform.position}, {Batteries().Length} batteries on it");
PhysGrabObject[] carried = [.. Batteries().Take(carry)];
// Lines the batteries up along x inside the checkout volume: index 0 sits at -0.5 and index 4 at
// +0.5. Index 5 wraps back to -0.5, so a sixth battery lands on the first.
for (int index = 0; index < carried.Length; index++) carried[index].transform.position = checkout.roomVolume.transform.position + Vector3.right * (index % 5 * .25f - .5f);
Engine.Run(.5f);
PhysGrabber player = UnityEngine.Object.FindObjectsOfType<PhysGrabber>()[0];
player.currentlyLookingAtPhysGrabObject = Batteries()[0];
player.ShowValue();
Print($"Looking at a battery: value shown {WorldSpaceUIValue.instance.value}K");
SemiFunc.ShopUpdateCost();
PunManager receipt = PunManager.instance;
Print($"Total cost {ShopManager.instance.totalCost}K; receipt total {receipt.receiptTotal}K: {string.Join(", ", receipt.receiptNames.Zip(receipt.receiptAmounts, (line, amount) => $"{line} {amount}K"))}");
Print($"Funds before the click {RunManager.Currency}K");
checkout.OnShopClick();
Engine.Run(1);
Print($"Funds after the click {RunManager.Currency}K ({funds - RunManager.Currency}K taken); {Batteries().Length} batteries left in the shop");

for (int level = 0; level < 2; level++)
{
    // Starting from the shop, the first pass opens preparation and the second opens a level.
    RunManager.ChangeLevel();
    Engine.Run(1);
    Print($"{RunManager.Current}: {Batteries().Length} batteries in the truck, {UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Length - Batteries().Length} other items");
}
