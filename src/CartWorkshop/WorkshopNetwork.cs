using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CartChargingStation;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace CartWorkshop;

/// <summary>
/// Shares the host's cart upgrades. The master publishes them as a custom property of its own
/// player, and every other player rebuilds the map that Remote answers from.
/// </summary>
internal sealed class WorkshopNetwork : MonoBehaviour
{
    private const string Upgrades = "cw:upgrades";
    private static WorkshopNetwork? _instance;
    private readonly SortedDictionary<int, CartUpgrades> _local = new SortedDictionary<int, CartUpgrades>();
    private readonly Dictionary<int, CartUpgrades> _remote = new Dictionary<int, CartUpgrades>();
    private string? _published, _received;
    private float _nextTick;

    /// <summary>
    /// The host's upgrades of the cart with that view ID, or null when none arrived.
    /// </summary>
    internal static CartUpgrades? Remote(int viewId) =>
        _instance != null && _instance._remote.TryGetValue(viewId, out var upgrades) ? upgrades : null;

    private void Awake()
    {
        _instance = this;
    }

    private void Update()
    {
        // Runs at most five times per second on unscaled time, so pausing does not stop it.
        if (Time.unscaledTime < _nextTick)
        {
            return;
        }
        _nextTick = Time.unscaledTime + 0.2f;
        if (!NetworkSession.Usable || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
        {
            return;
        }

        if (PhotonNetwork.IsMasterClient)
        {
            // Sorted by view ID, so equal states give the same text. Example: view 1001 with
            // compression 2 gives "1001,2,0,0,0,40,0,0,0;".
            _local.Clear();
            Compressor.Collect(_local);
            var text = new StringBuilder();
            foreach (var pair in _local)
            {
                var u = pair.Value;
                text.Append(FormattableString.Invariant(
                    $"{pair.Key},{u.Compression},{u.StaminaLevel},{u.WeightLevel},{(u.Pocket ? 1 : 0)},{u.CompressionPercent},{u.StandingBonusPercent},{u.CrouchBonusPercent},{u.WeightReductionPercent};"));
            }
            var next = text.ToString();
            if (_published != next &&
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Upgrades, next } }))
            {
                _published = next;
            }
            return;
        }

        if (PhotonNetwork.MasterClient?.CustomProperties[Upgrades] is not string data || data == _received)
        {
            return;
        }
        // Cleared first, so carts missing from the new text disappear. An entry that does not
        // parse is dropped and the rest are kept.
        _remote.Clear();
        foreach (var item in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = item.Split(',');
            if (fields.Length == 9 && Level(fields[0], out var id) && id > 0 && Level(fields[1], out var compression) &&
                Level(fields[2], out var stamina) && Level(fields[3], out var weight) &&
                Level(fields[4], out var pocket) && pocket <= 1 &&
                Percent(fields[5], out var compressionPercent) && Percent(fields[6], out var standing) &&
                Percent(fields[7], out var crouch) && Percent(fields[8], out var weightPercent))
            {
                _remote[id] = new CartUpgrades
                {
                    Compression = compression,
                    StaminaLevel = stamina,
                    WeightLevel = weight,
                    Pocket = pocket == 1,
                    CompressionPercent = compressionPercent,
                    StandingBonusPercent = standing,
                    CrouchBonusPercent = crouch,
                    WeightReductionPercent = weightPercent,
                };
            }
        }
        _received = data;
    }

    // The number styles reject signs and exponents; the NaN and infinity symbols still parse.
    private static bool Level(string text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    private static bool Percent(string text, out float value) =>
        float.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) &&
        !float.IsNaN(value) && !float.IsInfinity(value);
}
