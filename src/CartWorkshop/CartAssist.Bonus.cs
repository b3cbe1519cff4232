using System;

namespace CartWorkshop;

internal sealed partial class CartAssist
{
  /// <summary>
  /// Returns WithBonus(rate, bonus), and logs once per posture when a bonus first applies.
  /// </summary>
  private static float ApplyBonus(float rate, float bonus, bool crouched)
  {
    if (bonus > 0f && !(crouched ? _loggedCrouching : _loggedStanding))
    {
      if (crouched) _loggedCrouching = true;
      else _loggedStanding = true;
      Plugin.Log(FormattableString.Invariant($"Stamina assist raises {(crouched ? "crouched" : "standing")} recovery by {bonus:0.##}%."));
    }
    return WithBonus(rate, bonus);
  }
}
