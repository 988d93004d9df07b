/*
 * Sells battery-shaped cart expansions at the shop's checkout and places the bought ones in the
 * truck on later levels, by patching game methods through Harmony. Install resolves game fields
 * and methods by reflection and hooks them, so it must run before any hooked method fires. Shop
 * setup stocks a shelf of for-sale items next to the checkout and polls which of them sit in the
 * checkout room. Those items are added to the shop total, the shopping-list RPC and the checkout's
 * has-items check. At purchase time they are paid from run currency, counted into
 * RunState.Pending, consumed, and later spawned as banked items near the truck or charger.
 */
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CartChargingStation
{
    internal static class ExpansionShop
    {
        /// <summary>
        /// Local scale of every battery root. The parts built in BuildBatteryShell are sized
        /// relative to it, and InCheckout uses half of the world scale as the overlap box half
        /// extents.
        /// </summary>
        internal static readonly Vector3 BatteryScale = new Vector3(.18f, .18f, .24f);
        /// <summary>
        /// These reflection handles stay null until Install fills them, and every hook below
        /// dereferences them without checks.
        /// </summary>
        static Type _room = null;
        /// <summary>
        /// Filled in a fixed order that code elsewhere relies on by index: 1 is the transform view
        /// that networked batteries observe, 4 is the impact detector whose RPCs are hooked, and 5
        /// is the grab object used for price display and indestructibility.
        /// </summary>
        static Type[] _grabComponents = null;
        static FieldInfo _extractShop = null, _extractRoom = null, _roomExtraction = null, _total = null,
            _ui = null, _aimed = null, _held = null, _grabbed = null, _local = null, _checkoutState = null;
        static MethodInfo _updateCost = null, _showPrice = null, _indestructible = null;
        static Func<int> _funds = null; static Func<int, int> _setFunds = null;
        /// <summary>
        /// Items currently offered for sale, which InCheckout scans. Entries can become destroyed
        /// objects, so readers skip nulls.
        /// </summary>
        internal static readonly List<ExpansionItem> Sale = [];
        /// <summary>
        /// One shared material per color. It is copied from the first renderer painted with that
        /// color and then reused for every later object with that color.
        /// </summary>
        static readonly Dictionary<Color, Material> PaintedMaterials = [];
        static Mesh _batteryCylinder = null;
        /// <summary>
        /// Scene handle and RunState.Generation of the last truck stocking. The start value -1
        /// means none yet. They stop TruckAwake and ChargerStart from both stocking the same scene.
        /// </summary>
        static int _stockScene = -1, _stockGeneration = -1;
        /// <summary>
        /// Checkout that the shop stock belongs to, which also marks its scene as already stocked.
        /// </summary>
        static Component _checkout = null;
        /// <summary>
        /// Snapshot taken across OnShopClick, consumed and cleared by Purchase.
        /// </summary>
        static List<ExpansionItem> _checkoutItems = null;
        internal static void Install(Harmony harmony)
        {
            Type extract = Plugin.GameType("ExtractionPoint"), shop = Plugin.GameType("ShopManager"),
                semiFunc = Plugin.GameType("SemiFunc"), grab = Plugin.GameType("PhysGrabber"),
                worldUi = Plugin.GameType("WorldSpaceUIValue");
            _room = Plugin.GameType("RoomVolume");
            _grabComponents = Array.ConvertAll(["Photon.Pun.PhotonView", "Photon.Pun.PhotonTransformView",
                "RoomVolumeCheck", "PhysGrabObjectCollider", "PhysGrabObjectImpactDetector", "PhysGrabObject"],
                Plugin.GameType);
            _extractShop = Plugin.Field(extract, "isShop"); _checkoutState = Plugin.Field(extract, "currentState");
            _extractRoom = Plugin.Field(extract, "roomVolume"); _roomExtraction = Plugin.Field(_room, "Extraction");
            _total = Plugin.Field(shop, "totalCost");
            _updateCost = Plugin.Method(semiFunc, "ShopUpdateCost", typeof(void));
            // The currency getter and setter are static game methods bound as delegates, so each
            // later call avoids reflection invoke.
            _funds = (Func<int>)Plugin.Method(semiFunc, "StatGetRunCurrency", typeof(int)).CreateDelegate(typeof(Func<int>));
            _setFunds = (Func<int, int>)Plugin.Method(semiFunc, "StatSetRunCurrency", typeof(int), typeof(int)).CreateDelegate(typeof(Func<int, int>));
            _ui = Plugin.Field(worldUi, "instance"); _aimed = Plugin.Field(grab, "currentlyLookingAtPhysGrabObject");
            _held = Plugin.Field(grab, "grabbedPhysGrabObject"); _grabbed = Plugin.Field(grab, "grabbed");
            _local = Plugin.Field(grab, "isLocal");
            _showPrice = Plugin.Method(worldUi, "Show", typeof(void), _grabComponents[5], typeof(int), typeof(bool), typeof(Vector3));
            _indestructible = Plugin.Method(_grabComponents[5], "OverrideIndestructible", typeof(void), typeof(float));
            harmony.Patch(Plugin.Method(extract, "ShopSetup", typeof(void)), postfix: Hook(nameof(ShopSetup)));
            harmony.Patch(Plugin.Method(extract, "ShopHasItems", typeof(bool)), postfix: Hook(nameof(HasStockInCheckout)));
            harmony.Patch(Plugin.Method(extract, "OnShopClick", typeof(void)), prefix: Hook(nameof(BeforeCheckout)),
                postfix: Hook(nameof(AfterCheckout)));
            harmony.Patch(Plugin.Method(shop, "ShopCheck", typeof(void)), postfix: Hook(nameof(AddCost)));
            // The shopping-list RPC is hooked with a prefix so AddReceipt can rewrite its
            // positional arguments before the game reads them.
            harmony.Patch(Plugin.Method(Plugin.GameType("PunManager"), "UpdateShoppingListRPC", typeof(void), typeof(int), typeof(string[]), typeof(int[]), Plugin.GameType("Photon.Pun.PhotonMessageInfo")), prefix: Hook(nameof(AddReceipt)));
            harmony.Patch(Plugin.Method(extract, "DestroyAllPhysObjectsInShoppingList", typeof(void)), prefix: Hook(nameof(Purchase)));
            harmony.Patch(Plugin.Method(grab, "ShowValue", typeof(void)), postfix: Hook(nameof(ShowPrice)));
            harmony.Patch(Plugin.Method(Plugin.GameType("TruckSafetySpawnPoint"), "Awake", typeof(void)),
                postfix: Hook(nameof(TruckAwake)));
            harmony.Patch(Plugin.Method(Plugin.GameType("ChargingStation"), "Start", typeof(void)),
                postfix: Hook(nameof(ChargerStart)));
            Type messageInfo = Plugin.GameType("Photon.Pun.PhotonMessageInfo");
            // Each of the three impact RPCs gets the same prefix, which skips the game's handling
            // for expansion items.
            foreach (string name in new[] { "ImpactLightRPC", "ImpactMediumRPC", "ImpactHeavyRPC" })
            harmony.Patch(Plugin.Method(_grabComponents[4], name, typeof(void), typeof(float),
                typeof(Vector3), messageInfo),
                prefix: Hook(nameof(PlayNativeImpact)));
        }
        /// <summary>
        /// A Harmony prefix returning false skips the original. So impact RPCs only run for objects
        /// without an ExpansionItem.
        /// </summary>
        private static bool PlayNativeImpact(Component __instance)
        {
            return !__instance.TryGetComponent(out ExpansionItem _);
        }
        private static void ShopSetup(MonoBehaviour __instance)
        {
            // Only extraction points flagged as the shop start stocking.
            if (_extractShop.GetValue(__instance) is bool active && active) __instance.StartCoroutine(PlaceShopStock(__instance));
        }
        private static IEnumerator PlaceShopStock(Component checkout)
        {
            // Waits one second and then for the network room before touching the scene.
            yield return new WaitForSeconds(1f);
            yield return NetworkSession.WaitForRoom();
            // Stops if the checkout is gone, the shop feature is off, the session is unusable, or
            // a checkout in this same scene was already recorded.
            if (checkout == null || !Plugin.Shop.Invoke() || !NetworkSession.Usable ||
                (_checkout != null && _checkout.gameObject.scene == checkout.gameObject.scene)) yield break;
            // Recorded even on peers that cannot act, so their receipt and cost hooks can still
            // find the checkout. Any earlier snapshot is dropped.
            _checkout = checkout; _checkoutItems = null;
            if (!NetworkSession.CanAct) yield break;
            Transform anchor = checkout.transform;
            // side is the anchor's right flattened onto the ground, and front is perpendicular to
            // it on the same plane. The shelf sits 2.8 m against side and 0.55 m along front,
            // dropped to the floor.
            Vector3 side = Vector3.ProjectOnPlane(anchor.right, Vector3.up).normalized;
            Vector3 front = Vector3.Cross(side, Vector3.up);
            Vector3 rackPosition = anchor.position - side * 2.8f + front * .55f;
            rackPosition = FloorAt(rackPosition, anchor.position.y);
            Vector3 itemPosition = rackPosition + Vector3.up * .38f;
            Quaternion rackRotation = Quaternion.LookRotation(front);
            // In multiplayer the shelf comes from NetworkSession. Offline a local shelf is
            // parented to the checkout so it shares its lifetime.
            if (Plugin.Multiplayer.Invoke()) NetworkSession.SpawnRack(itemPosition, rackRotation);
            else {
                GameObject rack = BuildRack(false);
                rack.transform.SetParent(anchor, true);
                rack.transform.SetPositionAndRotation(itemPosition, rackRotation);
                rack.SetActive(true); }
            for (int index = 0; index < Plugin.ShopCount.Value; index++) {
                // Grid of 5 columns and 3 rows, 0.26 m apart, with a new layer 0.25 m higher every
                // 15 items. Index 7 lands in column 2 and row 1, so it sits centered at 0.53 m up.
                // Index 16 lands 0.26 m against side, 0.26 m against front and 0.78 m up.
                Vector3 offset = side * ((index % 5 - 2) * .26f) + front * ((index / 5 % 3 - 1) * .26f) +
                    Vector3.up * (.53f + index / 15 * .25f);
                TrackSale(Spawn(rackPosition + offset, true, false)); }
            Plugin.LogInfo($"Placed {Sale.Count} cart expansions in SHOP at {Plugin.Price.Value}K each.");
            int previous = -1; WaitForSeconds interval = new(.2f);
            // Polls every 0.2 s for as long as the checkout exists. When the count changes, it
            // logs the change (unless it stays at zero) and asks the game to recompute the shop
            // cost.
            while (checkout != null && Plugin.Shop.Invoke()) {
                int count = InCheckout(checkout).Count;
                if (count != previous) { if (count > 0 || previous > 0) Plugin.LogInfo($"SHOP checkout detected {count} cart expansions."); previous = count; _updateCost.Invoke(null, null); }
                yield return interval; }
        }
        private static void TruckAwake(MonoBehaviour __instance)
            => __instance.StartCoroutine(PlaceTruckStock(__instance.transform));
        private static void ChargerStart(MonoBehaviour __instance)
        {
            if (Plugin.Preparation.Invoke()) __instance.StartCoroutine(PlaceTruckStock(__instance.transform));
        }
        private static IEnumerator PlaceTruckStock(Transform anchor)
        {
            // Waits one frame and then for the network room.
            yield return null;
            yield return NetworkSession.WaitForRoom();
            if (anchor == null || !Plugin.Active || !NetworkSession.CanAct) yield break;
            int scene = SceneManager.GetActiveScene().handle;
            // Runs once per scene handle and run generation, whichever of the two hooks arrives
            // first.
            if (scene == _stockScene && RunState.Generation == _stockGeneration) yield break;
            _stockScene = scene; _stockGeneration = RunState.Generation;
            // The test grant of five items is added to Pending only once, tracked by
            // RunState.TestGranted.
            if (Plugin.TestItems.Value && !RunState.TestGranted) { RunState.Pending += 5; RunState.TestGranted = true; }
            Vector3 side = Vector3.ProjectOnPlane(anchor.right, Vector3.up).normalized;
            Vector3 front = Vector3.Cross(side, Vector3.up);
            for (int index = 0; index < RunState.Pending; index++) {
                // Banked items form a grid of 5 columns 0.29 m apart, with rows starting 0.65 m in
                // front and 0.28 m apart. A new layer starts 0.28 m higher every 15 items. Each
                // column is grounded separately by FloorAt.
                Vector3 offset = side * ((index % 5 - 2) * .29f) + front * (.65f + (index / 5 % 3) * .28f);
                Vector3 floor = FloorAt(anchor.position + offset, anchor.position.y);
                Spawn(floor + Vector3.up * (.23f + index / 15 * .28f), false, true); }
            if (RunState.Pending > 0) Plugin.LogInfo($"Placed {RunState.Pending} cart expansions in the truck.");
            // The test handgun is placed only in single player.
            if (Plugin.TestItems.Value && !Plugin.Multiplayer.Invoke()) yield return TestHandgun.Place(anchor);
        }
        private static Vector3 FloorAt(Vector3 position, float height)
        {
            // Casts down from 0.55 m above the given height over 2 m against Default-layer
            // colliders, ignoring triggers. With height 0 the ray covers 0.55 to -1.45. If nothing
            // is hit, the original y is kept.
            if (Physics.Raycast(new(position.x, height + .55f, position.z), Vector3.down,
                out RaycastHit hit, 2f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                position.y = hit.point.y;
            return position;
        }
        private static ExpansionItem Spawn(Vector3 position, bool forSale, bool banked)
        {
            // Banked and truck items carry price 0. Only shop stock carries the configured price.
            int price = forSale ? Plugin.Price.Value : 0;
            // Multiplayer spawning goes through NetworkSession. Offline the prefab is built
            // locally and configured while still inactive, then activated and made indestructible.
            if (Plugin.Multiplayer.Invoke()) return NetworkSession.SpawnBattery(position, forSale, banked, price).GetComponent<ExpansionItem>();
            GameObject battery = BuildBatteryPrefab(false);
            battery.transform.position = position;
            ExpansionItem item = battery.GetComponent<ExpansionItem>();
            item.ForSale = forSale;
            item.Banked = banked;
            item.PriceK = price;
            battery.SetActive(true);
            ProtectBattery(battery);
            return item;
        }
        internal static GameObject BuildBatteryPrefab(bool networked)
        {
            // The cube is deactivated at once, so the components added below do not wake until the
            // caller activates the object. It keeps the cube's box collider, even though its mesh
            // becomes the octagonal cylinder.
            GameObject battery = GameObject.CreatePrimitive(PrimitiveType.Cube);
            battery.SetActive(false);
            battery.name = "Cart Capacity Expansion";
            // The layer and tag make the game's grabber treat the object as a grabbable physics
            // object.
            battery.layer = LayerMask.NameToLayer("PhysGrabObject");
            battery.tag = "Phys Grab Object";
            battery.transform.localScale = BatteryScale;
            BuildBatteryShell(battery);
            battery.AddComponent<ExpansionItem>();
            battery.AddComponent<Rigidbody>();
            foreach (Type component in _grabComponents) battery.AddComponent(component);
            if (networked) {
                PhotonView photonView = battery.GetComponent<PhotonView>();
                // Only the transform view is observed, sent unreliably and only when it changes.
                photonView.ObservedComponents = [battery.GetComponent(_grabComponents[1])];
                photonView.Synchronization = ViewSynchronization.UnreliableOnChange;
            }
            return battery;
        }
        internal static GameObject BuildRack(bool networked)
        {
            GameObject rack = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rack.SetActive(false);
            rack.name = "Cart Expansion Shelf";
            // Flat slab 1.44 by 0.09 by 0.9 m. It keeps the cube collider so items can rest on it.
            // The networked version has its sync turned off.
            rack.transform.localScale = new(1.44f, .09f, .9f);
            Paint(rack, new(.12f, .2f, .23f));
            if (networked) rack.AddComponent<PhotonView>().Synchronization = ViewSynchronization.Off;
            return rack;
        }
        internal static void TrackSale(ExpansionItem item)
        {
            // Ignores an item that is already listed, so the list holds no duplicates.
            if (!Sale.Contains(item)) Sale.Add(item);
        }
        internal static void UntrackSale(ExpansionItem item) { Sale.Remove(item); }
        internal static void ProtectBattery(GameObject battery)
            => _indestructible.Invoke(battery.GetComponent(_grabComponents[5]), [float.MaxValue]);
        private static void BuildBatteryShell(GameObject root)
        {
            // A lathed Unity cylinder has duplicated seam vertices, so discrete
            // panel faces need an independently generated topology.
            MeshFilter rootFilter = root.GetComponent<MeshFilter>();
            // The cube mesh is kept before being replaced, for the flat marking and rail parts.
            Mesh cubeMesh = rootFilter.sharedMesh;
            Material material = root.GetComponent<MeshRenderer>().sharedMaterial;
            Mesh cylinder = _batteryCylinder ??= BuildBatteryCylinder();
            rootFilter.sharedMesh = cylinder;
            Color dark = new(.14f, .16f, .17f), green = new(.16f, .64f, .47f), metal = new(.71f, .76f, .76f);
            Paint(root, dark);
            // Parts are child objects with only a filter and renderer, without colliders.
            // Positions and scales are local, so they multiply the root's BatteryScale.
            void Part(string name, Mesh mesh, Vector3 position, Vector3 scale, Color color, Quaternion? rotation = null) {
                GameObject part = new(name);
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = position;
                part.transform.localScale = scale;
                part.transform.localRotation = rotation ?? Quaternion.identity;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = material;
                Paint(part, color); }
            Part("Green cell band", cylinder, Vector3.zero, new(1.015f, 1.015f, .36f), green);
            foreach (float side in new[] { -1f, 1f }) {
                // The cylinder's axis is local z, so caps sit at ±0.385 and terminal rings at
                // ±0.487 along it.
                Part("Armored end cap", cylinder, new(0f, 0f, side * .385f), new(1.23f, 1.23f, .19f), dark);
                Part("Terminal ring", cylinder, new(0f, 0f, side * .487f), new(.84f, .84f, .045f), green); }
            Part("Positive terminal", cylinder, new(0f, 0f, -.523f), new(.48f, .48f, .06f), metal);
            Part("Negative contact", cylinder, new(0f, 0f, .515f), new(.64f, .64f, .035f), metal);
            Part("Battery marking stroke", cubeMesh, new(0f, .379f, 0f), new(.3f, .025f, .052f), Color.white);
            Part("Battery marking stem", cubeMesh, new(0f, .384f, 0f), new(.075f, .025f, .19f), Color.white);
            for (int index = 0; index < 4; index++) {
                // Rails at 45, 135, 225 and 315 degrees around z, each pushed 0.447 outward. Index
                // 0 gives roughly (-0.316, 0.316, 0).
                Quaternion rotation = Quaternion.Euler(0f, 0f, 45f + index * 90f);
                Part("Protective rail", cubeMesh, rotation * (Vector3.up * .447f),
                    new(.18f, .13f, .87f), dark, rotation); }
        }
        private static Mesh BuildBatteryCylinder()
        {
            // Each of the 8 sides adds 6 vertices: 4 for its side quad and 2 cap centers. It also
            // adds 4 triangles: two for the quad and one per end cap. Radius is 0.4 and length is
            // 1 along z.
            const int sides = 8;
            List<Vector3> vertices = new(sides * 6); List<int> triangles = new(84);
            for (int index = 0; index < sides; index++) {
                // Edges sit at half-step angles (22.5°, 67.5°, …), so flat panels face the x and y
                // axes and the diagonals.
                float angle = (index + .5f) * Mathf.PI * 2f / sides, next = angle + Mathf.PI * 2f / sides;
                Vector3 start = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle)) * .4f;
                Vector3 end = new Vector3(Mathf.Cos(next), Mathf.Sin(next)) * .4f;
                Vector3 half = Vector3.forward * .5f; int baseIndex = vertices.Count;
                // Neighboring side panels share no vertices, so RecalculateNormals keeps each
                // panel flat.
                vertices.AddRange([start - half, end - half, end + half, start + half, -half, half]);
                foreach (int local in new[] { 0, 1, 2, 0, 2, 3, 4, 1, 0, 5, 3, 2 }) triangles.Add(baseIndex + local); }
            Mesh mesh = new() { name = "Octagonal capacity battery" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
            return mesh;
        }
        private static void Paint(GameObject target, Color color)
        {
            MeshRenderer renderer = target.GetComponent<MeshRenderer>();
            // Both _Color and _BaseColor are set so the tint applies under either shader property
            // name.
            if (!PaintedMaterials.TryGetValue(color, out Material material))
            { material = new(renderer.sharedMaterial); material.SetColor("_Color", color); material.SetColor("_BaseColor", color); PaintedMaterials.Add(color, material); }
            renderer.sharedMaterial = material;
        }
        private static List<ExpansionItem> InCheckout(Component checkout)
        {
            List<ExpansionItem> items = [];
            // The checkout's room volume is searched in its room object's children, including
            // inactive ones, and then in its parents. A null checkout leaves only the
            // Extraction-flag test below.
            GameObject checkoutRoom = checkout == null ? null :
                _extractRoom.GetValue(checkout) as GameObject;
            Component checkoutVolume = checkoutRoom == null ? null :
                checkoutRoom.GetComponentInChildren(_room, true) ??
                checkoutRoom.GetComponentInParent(_room);
            foreach (ExpansionItem item in Sale) {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                // The overlap box matches the item's world scale and rotation and hits only
                // RoomVolume-layer triggers. An item counts if any hit belongs to the checkout's
                // volume or to any volume whose Extraction flag is true. The break keeps each item
                // counted once.
                foreach (Collider collider in Physics.OverlapBox(item.transform.position,
                    item.transform.lossyScale * .5f, item.transform.rotation,
                    LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide)) {
                    Component container = collider.GetComponentInParent(_room);
                    if (checkoutVolume == null || checkoutVolume != container) {
                        if (container == null) continue;
                        if (_roomExtraction.GetValue(container) is not bool value || !value) continue; }
                    items.Add(item); break; }
            }
            return items;
        }
        private static void AddReceipt(ref int __0, ref string[] __1, ref int[] __2)
        {
            if (!Plugin.Shop.Invoke() || !NetworkSession.Usable || _checkout == null) return;
            List<ExpansionItem> items = InCheckout(_checkout);
            int count = items.Count;
            if (count == 0) return;
            int amount = TotalPrice(items);
            // Adds the expansion total to the RPC's int argument, clamped through long at
            // int.MaxValue. Then it appends one receipt line. With 3 items at 5K and 20 already
            // there, the result is 35, and the new line reads "x3" priced 15.
            __0 = (int)Math.Min(int.MaxValue, (long)__0 + amount);
            __1 ??= [];
            __2 ??= [];
            Array.Resize(ref __1, __1.Length + 1); Array.Resize(ref __2, __2.Length + 1);
            __1[__1.Length - 1] = $"Cart capacity expansion x{count}";
            __2[__2.Length - 1] = amount;
        }
        private static void HasStockInCheckout(Component __instance, ref bool __result)
        {
            // Only turns a false result true, and only for shop extraction points.
            if (!__result && Plugin.Shop.Invoke() && NetworkSession.Usable && _extractShop.GetValue(__instance) is bool shop && shop) __result = InCheckout(__instance).Count > 0;
        }
        private static void AddCost(Component __instance)
        { if (Plugin.Shop.Invoke() && NetworkSession.Usable) _total.SetValue(__instance, (int)Math.Min(int.MaxValue, (int)_total.GetValue(__instance) + (long)TotalPrice(InCheckout(_checkout)))); }
        private static void BeforeCheckout(Component __instance, out List<ExpansionItem> __state)
        {
            __state = null;
            // Snapshots the checkout contents only if the recorded checkout's state is 2 before
            // the click.
            if (NetworkSession.CanAct && Plugin.Shop.Invoke() && __instance == _checkout &&
                Convert.ToInt32(_checkoutState.GetValue(__instance)) == 2)
                __state = InCheckout(__instance);
        }
        private static void AfterCheckout(Component __instance, List<ExpansionItem> __state)
        {
            if (__state != null)
                _checkoutItems = Convert.ToInt32(_checkoutState.GetValue(__instance)) == 3 ? __state : null;
        }
        /// <summary>
        /// Runs before the game destroys the shopping-list objects, while the expansion items still
        /// exist.
        /// </summary>
        private static void Purchase(Component __instance)
        {
            if (!NetworkSession.CanAct || !Plugin.Shop.Invoke() ||
                _extractShop.GetValue(__instance) is not bool shop || !shop) return;
            // Uses the click-time snapshot for the recorded checkout and recounts otherwise.
            // Clearing the snapshot stops a second call from reusing it.
            List<ExpansionItem> items = __instance == _checkout && _checkoutItems != null ? _checkoutItems :
                InCheckout(__instance);
            _checkoutItems = null;
            items.RemoveAll(item => item == null || !item.gameObject.activeInHierarchy);
            int total = TotalPrice(items), funds = _funds.Invoke();
            if (items.Count == 0) return;
            // The whole batch is skipped if funds are short: with 30K and four 8K items, nothing
            // is bought. With three items, funds drop to 6 and Pending rises by 3.
            if (total > funds) { Plugin.LogInfo($"Cart expansion purchase needs {total}K, with {funds}K available."); return; }
            _setFunds.Invoke(funds - total); RunState.Pending += items.Count;
            foreach (ExpansionItem item in items) item.Consume();
            _updateCost.Invoke(null, null);
            Plugin.LogInfo($"Purchased {items.Count} cart expansions for {total}K.");
        }
        private static void ShowPrice(Component __instance)
        {
            // Only for the local grabber, while the cursor is hidden.
            if (!NetworkSession.Usable || !Plugin.Shop.Invoke() || Cursor.visible ||
                _local.GetValue(__instance) is not bool local || !local) return;
            // Reads the held object while grabbing and the aimed object otherwise. It shows the
            // price only for for-sale expansions, through the world-space value display singleton.
            Component target = (_grabbed.GetValue(__instance) is bool isGrabbed && isGrabbed ? _held : _aimed).GetValue(__instance) as Component;
            if (target == null || !target.TryGetComponent(out ExpansionItem item) || !item.ForSale) return;
            if (_ui.GetValue(null) is Component display && display != null) _showPrice.Invoke(display, [target, item.PriceK, true, Vector3.zero]);
        }
        internal static void RefreshPrice() => _updateCost.Invoke(null, null);
        private static int TotalPrice(List<ExpansionItem> items)
        { int total = 0; foreach (ExpansionItem item in items) total += item.PriceK; return total; }
        /// <summary>
        /// Each name must match a static method of this class, and its parameter names follow
        /// Harmony's injection rules (__instance, __result, __state, __0 …).
        /// </summary>
        private static HarmonyMethod Hook(string name) => new(typeof(ExpansionShop), name);
    }
}
