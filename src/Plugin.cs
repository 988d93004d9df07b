/*
 * Sets up the mod when the host wakes the plugin. It binds three settings, turns four of
 * SemiFunc's run queries into delegates found by reflection, and then installs the shop, run-state
 * and network parts. Shop, Multiplayer, Preparation and the private level query stay null until
 * Awake has run, so Active and every other user of them needs Awake first. A later change to Price
 * re-prices the expansions still for sale and, while in the shop, calls
 * ExpansionShop.RefreshPrice.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
namespace CartChargingStation;
[BepInPlugin(Guid, "Cart Charging Station", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    const string Guid = "cartchargingstation";
    static ManualLogSource _log;
    static Func<bool> _level;
    internal static ConfigEntry<int> ShopCount, Price;
    internal static ConfigEntry<bool> TestItems;
    internal static Func<bool> Shop, Multiplayer, Preparation;
    /// <summary>In a level, or in preparation between levels.</summary>
    internal static bool Active => _level.Invoke() || Preparation.Invoke();
    private void Awake()
    {
        _log = Logger;
        ShopCount = Config.Bind("Shop", "ShopCount", 5, "Batteries on the shelf beside the checkout.");
        Price = Config.Bind("Shop", "Price", 5, "Price of one battery, in K.");
        TestItems = Config.Bind("Testing", "TestItems", false, "Five free batteries once per run and, in single player, a handgun.");
        Type semiFunc = GameType("SemiFunc");
        // Each query must exist on SemiFunc, take no arguments and return bool. Otherwise Method
        // throws, and Awake stops before any patch is installed.
        Func<bool> Query(string name) => (Func<bool>)Method(semiFunc, name, typeof(bool)).CreateDelegate(typeof(Func<bool>));
        Shop = Query("RunIsShop"); Multiplayer = Query("IsMultiplayer"); Preparation = Query("RunIsLobby"); _level = Query("RunIsLevel");
        Harmony harmony = new(Guid);
        ExpansionShop.Install(harmony);
        RunState.Install(harmony);
        NetworkSession.Install();
        Price.SettingChanged += (_, _) => Reprice();
        LogInfo($"Loaded: {ShopCount.Value} cart expansions at {Price.Value}K each.");
    }
    private static void Reprice()
    {
        foreach (ExpansionItem item in ExpansionShop.Sale) if (item.ForSale) item.SetPrice(Price.Value);
        if (Shop.Invoke()) ExpansionShop.RefreshPrice();
    }
    internal static Type GameType(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).FirstOrDefault(type => type != null);
    internal static FieldInfo Field(Type type, string name) => AccessTools.Field(type, name);
    internal static MethodInfo Method(Type type, string name, Type returnType, params Type[] parameters) =>
        AccessTools.Method(type, name, parameters) is MethodInfo method && method.ReturnType == returnType ? method : throw new MissingMethodException(type?.FullName, name);
    internal static void LogInfo(string message) => _log.LogInfo(message);
}
