// Stand-in for the host game's own types: the members the mod looks up by name, with plain behaviour
// enough to play a run. The game's own shop items and valuables are left out, so the shop's own
// list is empty; the run's place, multiplayer and funds are settable.
using System.Collections;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum Level { Level, Shop, Lobby }
public static class RunManager
{
    public static Level Current;
    public static bool Multiplayer;
    public static int Currency;
    // The game's resources, loaded by name.
    static RunManager()
    {
        GameObject gun = new("Item Gun Handgun");
        gun.SetActive(false);
        Object.DontDestroyOnLoad(gun);
        gun.AddComponent<PhotonView>(); gun.AddComponent<PhysGrabObject>(); gun.AddComponent<PhysGrabObjectImpactDetector>();
        Resources.Assets["Items/Item Gun Handgun"] = gun;
    }
    public static void ResetProgress() => Currency = 0;
    /// <summary>A level, the shop, preparation (the lobby, in the truck), a level again: each a new scene.</summary>
    public static void ChangeLevel()
    {
        Current = Current == Level.Level ? Level.Shop : Current == Level.Shop ? Level.Lobby : Level.Level;
        SceneManager.LoadScene(Current.ToString());
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.localScale = new(30, .2f, 30);
        floor.transform.position = new(0, -.1f, 0);
        new GameObject("Player").AddComponent<PhysGrabber>();
        new GameObject("Value Display").AddComponent<WorldSpaceUIValue>();
        if (Current == Level.Shop)
        {
            new GameObject("Shop Manager").AddComponent<ShopManager>();
            new GameObject("Pun Manager").AddComponent<PunManager>();
            GameObject volume = new("Checkout Volume") { layer = LayerMask.NameToLayer("RoomVolume") };
            volume.AddComponent<BoxCollider>().isTrigger = true;
            volume.AddComponent<RoomVolume>();
            volume.transform.position = new(0, 1, 4);
            volume.transform.localScale = new(3, 2, 2);
            ExtractionPoint checkout = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            checkout.transform.position = new(0, 0, 4);
            checkout.isShop = true;
            checkout.roomVolume = volume;
            return;
        }
        new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>().transform.position = new(0, 0, -6);
        if (Current == Level.Lobby) new GameObject("Charging Station").AddComponent<ChargingStation>().transform.position = new(3, 0, -6);
    }
}
public static class SemiFunc
{
    public static bool RunIsShop() => RunManager.Current == Level.Shop;
    public static bool RunIsLobby() => RunManager.Current == Level.Lobby;
    public static bool RunIsLevel() => RunManager.Current == Level.Level;
    public static bool IsMultiplayer() => RunManager.Multiplayer;
    public static void ShopUpdateCost() { if (ShopManager.instance != null) ShopManager.instance.ShopCheck(); }
    public static int StatGetRunCurrency() => RunManager.Currency;
    public static int StatSetRunCurrency(int value) => RunManager.Currency = value;
}
public class ExtractionPoint : MonoBehaviour
{
    public bool isShop;
    /// <summary>2 waits for the click; 3 has accepted the purchase, taken a moment later.</summary>
    public int currentState = 2;
    public GameObject roomVolume;
    void Start() { if (isShop) ShopSetup(); }
    public void ShopSetup() { }
    /// <summary>
    /// A fixed false, so OnShopClick returns at its first check in this stub: currentState stays 2
    /// and the Accept coroutine never starts unless this method is patched to return true.
    /// </summary>
    public bool ShopHasItems() => false;
    public void OnShopClick()
    {
        if (currentState != 2 || !ShopHasItems()) return;
        currentState = 3;
        StartCoroutine(Accept());
    }
    IEnumerator Accept()
    {
        yield return new WaitForSeconds(.5f);
        DestroyAllPhysObjectsInShoppingList();
        currentState = 2;
    }
    public void DestroyAllPhysObjectsInShoppingList() { }
}
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCost;
    void Awake() => instance = this;
    public void ShopCheck()
    {
        totalCost = 0;
        PunManager.instance.UpdateShoppingListRPC(0, [], [], default);
    }
}
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    /// <summary>The receipt as last sent.</summary>
    public int receiptTotal;
    public string[] receiptNames = [];
    public int[] receiptAmounts = [];
    void Awake() => instance = this;
    public void UpdateShoppingListRPC(int total, string[] names, int[] amounts, PhotonMessageInfo info)
    {
        receiptTotal = total; receiptNames = names; receiptAmounts = amounts;
    }
}
public class PhysGrabber : MonoBehaviour
{
    public bool isLocal = true, grabbed;
    public PhysGrabObject grabbedPhysGrabObject, currentlyLookingAtPhysGrabObject;
    public void ShowValue() { }
}
public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    /// <summary>What is shown.</summary>
    public PhysGrabObject target;
    public int value;
    public bool cost;
    void Awake() => instance = this;
    public void Show(PhysGrabObject grabObject, int shownValue, bool isCost, Vector3 offset)
    {
        target = grabObject; value = shownValue; cost = isCost;
    }
}
public class PhysGrabObject : MonoBehaviour
{
    public float indestructibleTimer;
    public void OverrideIndestructible(float time) => indestructibleTimer = time;
}
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float damage;
    public void ImpactLightRPC(float force, Vector3 contactPoint, PhotonMessageInfo info) => damage += force;
    public void ImpactMediumRPC(float force, Vector3 contactPoint, PhotonMessageInfo info) => damage += force * 2;
    public void ImpactHeavyRPC(float force, Vector3 contactPoint, PhotonMessageInfo info) => damage += force * 4;
}
public class RoomVolume : MonoBehaviour { public bool Extraction; }
public class RoomVolumeCheck : MonoBehaviour { }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class TruckSafetySpawnPoint : MonoBehaviour { void Awake() { } }
public class ChargingStation : MonoBehaviour { void Start() { } }
