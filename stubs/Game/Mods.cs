// Small working replacements, beside the game stand-in, of what the plug-in finds by name in other
// mods: REPOLib's network prefab registry, CartFix's payload mass, the weapon upgrade station's
// cart charge entry point, and the localization types of the locale the game names.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>Hands the prefab to Photon's pool under its ID; null when there is no pool to take it.</summary>
        public static GameObject RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (!(PhotonNetwork.PrefabPool is DefaultPool pool) || prefab == null) return null;
            pool.ResourceCache[prefabId] = prefab;
            return prefab;
        }
    }
}

namespace CartFix.Patches
{
    public static class CartMassOverrideScalePatch
    {
        /// <summary>The mass of the items given, each from its unmodified mass.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float PayloadMass(List<PhysGrabObject> items)
        {
            var mass = 0f;
            foreach (var item in items)
                if (item != null) mass += item.massOriginal > 0f ? item.massOriginal : item.rb != null ? item.rb.mass : 0f;
            return mass;
        }
    }
}

namespace WeaponUpgradeStation.Integration
{
    public class EnemyBeacon : MonoBehaviour
    {
        public float charge;
        public float capacity = 100f;

        /// <summary>Charges the item's beacon with what fits and returns it.</summary>
        public static float ReceiveCartCharge(Component item, float amount)
        {
            var beacon = item.GetComponentInChildren<EnemyBeacon>();
            if (beacon == null) return 0f;
            var taken = Mathf.Clamp(amount, 0f, beacon.capacity - beacon.charge);
            beacon.charge += taken;
            return taken;
        }
    }
}

namespace UnityEngine.Localization
{
    public class Locale : Object
    {
        public LocaleIdentifier Identifier { get; set; }
    }

    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
    }
}
