namespace CartChargingStation;

// The kind of a cart expansion item. Battery raises charge capacity; the others are cart modules.
internal enum UpgradeKind
{
  Battery,
  Compression,
  Stamina,
  Pocket,
  Weight,
}
