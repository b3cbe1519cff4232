// Game stand-in (the game: plain stand-in). The types and members of the game that the plug-in
// reaches by name, each doing the game's part in plain form. Methods the plug-in patches are kept
// out of inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.Level;
    public static bool RunIsLobby() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.Lobby;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.Shop;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static void ShopUpdateCost()
    {
        if (ShopManager.instance != null) ShopManager.instance.ShopCheck();
    }

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

    public static int StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
}

public class RunManager : MonoBehaviour
{
    public const string Level = "Level", Lobby = "Lobby", Shop = "Shop", Menu = "Main Menu";
    public static RunManager instance;
    public string levelCurrent = Menu;
    private float _restartAt = -1f;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        if (_restartAt < 0f || Time.time < _restartAt) return;
        _restartAt = -1f;
        SceneManager.LoadScene(levelCurrent);
    }

    /// <summary>Loads the level's scene. Outside the menu the game hides the cursor.</summary>
    public void ChangeLevel(string level)
    {
        levelCurrent = level;
        _restartAt = -1f;
        Cursor.visible = level == Menu;
        SceneManager.LoadScene(level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
        StatsManager.instance.runStats["currency"] = 0;
        StatsManager.instance.runStats["save level"] = 0;
        StatsManager.instance.itemsPurchased.Clear();
    }

    /// <summary>Fades out, then loads the level's scene again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene() => _restartAt = Time.time + 0.5f;
}

public class Item
{
    public string itemName;
    public PrefabRef prefab;
}

public class PrefabRef
{
    public GameObject Prefab { get; set; }
}

/// <summary>Run stats and the save file. The game's own save data is not kept by the stand-in.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new Dictionary<string, int> { { "currency", 0 }, { "save level", 0 } };
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public string saveFileCurrent = "";
    public bool saveFileReady;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public int GetRunStatSaveLevel() => runStats["save level"];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        saveFileCurrent = fileName;
        saveFileReady = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> backupList)
    {
        saveFileCurrent = fileName;
        saveFileReady = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate(string fileName, bool newRun)
    {
        saveFileCurrent = fileName;
        saveFileReady = true;
        runStats["save level"] = 0;
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public bool isUnchargable;

    /// <summary>Takes what fits, up to full, and returns it.</summary>
    public float ReceiveCharge(float amount)
    {
        var taken = Mathf.Clamp(amount, 0f, 100f - batteryLife);
        batteryLife += taken;
        return taken;
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
}

public class ItemAttributes : MonoBehaviour
{
    public string instanceName;
    public Sprite icon;
    public ItemEquippable itemEquippable;
    public int value;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public Rigidbody rb;
    public float massOriginal;
    public Vector3 centerPoint;
    public float overrideIndestructibleTimer;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        if (rb != null) massOriginal = rb.mass;
    }

    private void FixedUpdate()
    {
        centerPoint = transform.position;
        OverrideTimersTick();
    }

    /// <summary>Sets the game's mass of the object each tick and counts override timers down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideTimersTick()
    {
        if (rb != null) rb.mass = massOriginal;
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer -= Time.deltaTime;
    }

    public void OverrideIndestructible(float time) => overrideIndestructibleTimer = time;
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour { }

public class RoomVolume : MonoBehaviour
{
    public bool Extraction;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public int impacts;

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactLightRPC(float force, Vector3 contactPoint, PhotonMessageInfo _info = default) => impacts++;

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactMediumRPC(float force, Vector3 contactPoint, PhotonMessageInfo _info = default) => impacts++;

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactHeavyRPC(float force, Vector3 contactPoint, PhotonMessageInfo _info = default) => impacts++;
}

public class PhysGrabObjectGrabArea : MonoBehaviour
{
    public List<PhysGrabber> listOfAllGrabbers = new List<PhysGrabber>();
}

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public Transform inCart;
    public MeshRenderer cartMesh;
    public Transform handlePoint;
    public Transform cartGrabPoint;
    public Rigidbody rb;
    public PhysGrabObjectGrabArea physGrabObjectGrabArea;
    public ItemEquippable itemEquippable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => rb = GetComponent<Rigidbody>();

    /// <summary>Lists the grabbable objects whose colliders reach into the inCart box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        itemsInCart.Clear();
        if (inCart == null) return;
        foreach (var collider in Physics.OverlapBox(inCart.position, inCart.localScale * 0.5f, inCart.rotation,
            LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore))
        {
            var item = collider.GetComponentInParent<PhysGrabObject>();
            if (item != null && item.gameObject != gameObject && !itemsInCart.Contains(item)) itemsInCart.Add(item);
        }
    }
}

public class PhysGrabber : MonoBehaviour
{
    public bool grabbed;
    public bool isLocal;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;
    public PlayerAvatar playerAvatar;

    private void Update()
    {
        if (isLocal) ShowValue();
    }

    /// <summary>Shows the value of the valuable held or looked at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowValue()
    {
        var target = grabbed ? grabbedPhysGrabObject : currentlyLookingAtPhysGrabObject;
        if (target != null && target.TryGetComponent(out ValuableObject valuable) && WorldSpaceUIValue.instance != null)
            WorldSpaceUIValue.instance.Show(target, (int)valuable.dollarValueCurrent, false, Vector3.zero);
    }
}

public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    public PhysGrabObject shownObject;
    public int shownValue;
    public bool shownCost;

    private void Awake() => instance = this;

    public void Show(PhysGrabObject grabObject, int value, bool cost, Vector3 offset)
    {
        shownObject = grabObject;
        shownValue = value;
        shownCost = cost;
    }
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public bool isEquipping;
    public bool isUnequipping;
    public int inventorySpot = -1;
    public string itemName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int spot, int requestingPlayerId)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(nameof(RPC_RequestEquip), RpcTarget.MasterClient, spot, requestingPlayerId);
        else RPC_RequestEquip(spot, requestingPlayerId, default);
    }

    /// <summary>The master answers with the new state: into the spot, or back out of it.</summary>
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int spot, int requestingPlayerId, PhotonMessageInfo info)
    {
        var state = isEquipped ? 0 : 1;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(nameof(RPC_UpdateItemState), RpcTarget.All, state, spot, requestingPlayerId);
        else RPC_UpdateItemState(state, spot, requestingPlayerId, info);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UpdateItemState(int state, int spot, int ownerId, PhotonMessageInfo info)
    {
        itemName = GetComponent<ItemAttributes>().instanceName;
        isEquipped = state == 1;
        inventorySpot = isEquipped ? spot : -1;
    }
}

public class InventorySpot : MonoBehaviour
{
    public ItemEquippable currentItem;
    public Sprite shownIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI() => shownIcon = currentItem != null ? currentItem.GetComponent<ItemAttributes>().icon : null;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float sprintRechargeAmount = 2f;
    public float EnergyStart = 40f;
    public float EnergyCurrent;

    private void Awake() => instance = this;

    /// <summary>Stamina recovers by sprintRechargeAmount per second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + sprintRechargeAmount * Time.deltaTime);
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhysGrabber physGrabber;
    public bool isCrouching;
    public bool isCrawling;
    public float upgradeCrouchRest;

    private void Awake() => instance = this;

    private void Update()
    {
        if (isCrouching || isCrawling) CrouchRestUpgrade();
    }

    /// <summary>Resting crouched recovers upgradeCrouchRest + 1 more stamina per second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrouchRestUpgrade()
    {
        var controller = PlayerController.instance;
        if (controller != null)
            controller.EnergyCurrent = Mathf.Min(controller.EnergyStart, controller.EnergyCurrent + (upgradeCrouchRest + 1f) * Time.deltaTime);
    }
}

public class GameLocale : Object
{
    public Locale LocaleReference;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public GameLocale ActiveLocale;

    private void Awake() => instance = this;
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string messageText = "";

    private void Awake() => instance = this;

    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false) => messageText = message;
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public Transform chargeArea;
    public Transform crystalCylinder;
    public float chargeFloat = 1f;
    public int chargeTotal = 100;
    public int energyPerCrystal = 10;
    public float batteryChargeCost = 0.001f;
    public bool isCharging;
    private readonly List<ItemBattery> _batteries = new List<ItemBattery>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => instance = this;

    private void Update()
    {
        ChargeAreaCheck();
        isCharging = ChargeItems() > 0f;
    }

    /// <summary>Lists the batteries of the items inside the charge area.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChargeAreaCheck()
    {
        _batteries.Clear();
        if (chargeArea == null) return;
        foreach (var collider in Physics.OverlapBox(chargeArea.position, chargeArea.localScale * 0.5f, chargeArea.rotation,
            LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore))
            if (collider.GetComponentInParent<ItemBattery>() is ItemBattery battery && !_batteries.Contains(battery)) _batteries.Add(battery);
    }

    /// <summary>Charges the listed batteries from the station's charge; returns the charge given in battery units.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float ChargeItems()
    {
        var given = 0f;
        foreach (var battery in _batteries)
        {
            if (battery == null || battery.isUnchargable) continue;
            var taken = battery.ReceiveCharge(Mathf.Min(20f * Time.deltaTime, chargeFloat / batteryChargeCost));
            chargeFloat = Mathf.Max(0f, chargeFloat - taken * batteryChargeCost);
            given += taken;
        }
        chargeTotal = Mathf.Clamp((int)(chargeFloat * 100f), 0, 100);
        return given;
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

/// <summary>The shop checkout. The stand-in shop sells nothing of its own.</summary>
public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle = 0, Active = 2, Success = 3 }

    public bool isShop;
    public State currentState;
    public GameObject roomVolume;

    private void Start()
    {
        if (isShop) ShopSetup();
    }

    /// <summary>A checkout with items waits for the click; after it, the shopping list is bought.</summary>
    private void Update()
    {
        if (!isShop) return;
        if (currentState == State.Success) DestroyAllPhysObjectsInShoppingList();
        currentState = currentState != State.Success && ShopHasItems() ? State.Active : State.Idle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopSetup() => currentState = State.Idle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShopHasItems() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShopClick()
    {
        if (currentState == State.Active) currentState = State.Success;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList() { }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCost;

    private void Awake() => instance = this;

    /// <summary>Totals the game's shopping list, empty in the stand-in, and sends the receipt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopCheck()
    {
        totalCost = 0;
        if (PunManager.instance != null) PunManager.instance.UpdateShoppingListRPC(totalCost, new string[0], new int[0], default);
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public int shoppingListTotal;
    public string[] shoppingListItems = new string[0];
    public int[] shoppingListPrices = new int[0];

    private void Awake() => instance = this;

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShoppingListRPC(int value, string[] items, int[] prices, PhotonMessageInfo _info = default)
    {
        shoppingListTotal = value;
        shoppingListItems = items;
        shoppingListPrices = prices;
    }
}

public class ShopKeeper : MonoBehaviour
{
    public PhysGrabObject itemReactObject;
    public Vector2 itemLikeDiscountRange = new Vector2(0.1f, 0.3f);
    public int itemLikeDiscountMinimumValue = 1000;
    public int lastDiscount;

    public bool ItemTargetValid() => itemReactObject != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemDiscountTargetValid(PhysGrabObject target) =>
        target != null && target.TryGetComponent(out ItemAttributes attributes) && attributes.value >= itemLikeDiscountMinimumValue;

    /// <summary>The shopkeeper likes the item it reacts to and takes part of its price off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemDiscountApply()
    {
        if (!ItemTargetValid() || !ItemDiscountTargetValid(itemReactObject)) return;
        var attributes = itemReactObject.GetComponent<ItemAttributes>();
        var discount = Mathf.Min(attributes.value, Mathf.Max(itemLikeDiscountMinimumValue,
            Mathf.RoundToInt(attributes.value * Random.Range(itemLikeDiscountRange.x, itemLikeDiscountRange.y))));
        attributes.value -= discount;
        ItemDiscountLogic(itemReactObject, itemReactObject.centerPoint, discount);
    }

    public void ItemDiscountLogic(PhysGrabObject target, Vector3 position, int discount) => lastDiscount = discount;
}
