using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CartChargingStation;

// StatsManager's item catalogue supplies the native handgun prefab for the local cart charging test.
internal static class TestHandgun
{
  /// <summary>
  /// Set only once a handgun has been instantiated, so a failed search lets a later call try again,
  /// while a successful one makes every later call end at once.
  /// </summary>
  private static bool _spawned;
  internal static IEnumerator Place(Transform anchor)
  {
    if (_spawned)
      yield break;

    Type statsType = ChargingFeature.GameType("StatsManager");
    FieldInfo instanceField = ChargingFeature.Field(statsType, "instance");
    FieldInfo catalogField = ChargingFeature.Field(statsType, "itemDictionary");
    GameObject? prefab = null;
    // Real time keeps the roughly 8 second limit running even when Time.timeScale is zero.
    float deadline = Time.realtimeSinceStartup + 8f;

    // The catalogue may not be populated yet, so retry until the deadline until it supplies the prefab.
    while (anchor != null && ChargingFeature.Active && Time.realtimeSinceStartup < deadline)
    {
      object? stats = instanceField.GetValue(null);
      if (stats != null && catalogField.GetValue(stats) is IDictionary catalog &&
          catalog["Item Gun Handgun"] is { } item &&
          ChargingFeature.Field(item.GetType(), "prefab").GetValue(item) is { } network &&
          ChargingFeature.Method(network.GetType(), "get_Prefab", typeof(GameObject), Type.EmptyTypes).Invoke(network, null) is GameObject catalogPrefab &&
          catalogPrefab != null)
      {
        prefab = catalogPrefab;
        break;
      }

      // Waits one frame between catalogue lookups.
      yield return null;
    }

    // Do not touch Unity objects that could have been destroyed while the internal catalogue was populating.
    if (anchor == null || !ChargingFeature.Active)
      yield break;
    // A null prefab here means the deadline passed without a usable catalogue entry.
    if (prefab == null)
    {
      ChargingFeature.Warn("Could not find the native handgun prefab for the cart test.");
      yield break;
    }

    Type batteryType = ChargingFeature.GameType("ItemBattery");
    FieldInfo batteryLife = ChargingFeature.Field(batteryType, "batteryLife");

    // Offset the spawn point forward and sideways from the anchor, then drop it onto the floor below.
    Vector3 forward = Vector3.ProjectOnPlane(anchor.right, Vector3.up).normalized;
    // A horizontal unit vector at right angles to forward.
    Vector3 side = Vector3.Cross(forward, Vector3.up);
    Vector3 spawnPoint = anchor.position + forward * 0.85f + side * 0.95f;
    // The ray starts 0.6 above the point and reaches 2, so a floor up to 1.4 below is found;
    // without a hit the anchor's height is kept.
    if (Physics.Raycast(spawnPoint + Vector3.up * 0.6f, Vector3.down, out RaycastHit floor, 2f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
      spawnPoint.y = floor.point.y;

    GameObject handgun = UnityEngine.Object.Instantiate(prefab, spawnPoint + Vector3.up * 0.34f, Quaternion.LookRotation(side));

    // Set before the frame wait, so a call made during that wait exits instead of placing a second
    // handgun.
    _spawned = true;

    // Give the physics object one frame to finish native Start() before changing its battery value.
    yield return null;
    if (handgun != null && handgun.GetComponentInChildren(batteryType, true) is Component battery)
    {
      // The log message reports this value as 20%.
      batteryLife.SetValue(battery, 20f);
      ChargingFeature.LogInfo("Placed a test handgun with 20% battery for cart charging.");
    }
  }
}
