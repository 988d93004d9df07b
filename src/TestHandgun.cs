using System.Collections;
using UnityEngine;
namespace CartChargingStation;
/// <summary>One of the game's handguns beside the test batteries, so a tester can shoot them.</summary>
internal static class TestHandgun
{
    internal static IEnumerator Place(Transform anchor)
    {
        GameObject prefab = Resources.Load<GameObject>("Items/Item Gun Handgun");
        if (prefab == null) yield break;
        Vector3 side = Vector3.ProjectOnPlane(anchor.right, Vector3.up).normalized;
        // One column past the batteries' five, level with their first row.
        Vector3 position = anchor.position + side * .87f + Vector3.Cross(side, Vector3.up) * .65f + Vector3.up * .23f;
        Object.Instantiate(prefab, position, anchor.rotation);
        Plugin.LogInfo("Placed a test handgun beside the cart expansions.");
    }
}
