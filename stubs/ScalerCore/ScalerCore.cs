// ScalerCore stand-in (another mod: small working replacement). A controller on the object moves
// its transform toward the original size times the factor at the given speed, and back to the
// original size once restored. Speeds are in units of original size per second.
using System;
using UnityEngine;

namespace ScalerCore
{
    [Flags]
    public enum ScaleTargets { None = 0, Visual = 1, Hitbox = 2, Interaction = 4, All = Visual | Hitbox | Interaction }

    public struct ScaleOptions
    {
        public float Factor;
        public float Speed;
        public float RestoreSpeed;
        public float Duration;
        public ScaleTargets AllowedTargets;
        public bool PreserveMass;
        public bool SuppressValueDropExpand;
        public bool SuppressImpactFlash;
        public bool SuppressCameraShake;
        public bool IgnoreBonkExpand;
        public bool RejectExternalApply;

        public static ScaleOptions Default => new ScaleOptions { Factor = 0.5f, Speed = 1f, RestoreSpeed = 1f, AllowedTargets = ScaleTargets.All };
    }

    public sealed class ScaleController : MonoBehaviour
    {
        private float _elapsed;

        public bool IsScaled { get; private set; }
        public ScaleOptions CurrentOptions { get; internal set; }
        public Vector3 OriginalScale { get; private set; }
        public Transform? ScaleTarget { get; internal set; }

        private Transform Target => ScaleTarget != null ? ScaleTarget : transform;

        internal void Apply(ScaleOptions options)
        {
            if (OriginalScale == Vector3.zero) OriginalScale = Target.localScale;
            CurrentOptions = options;
            IsScaled = true;
            _elapsed = 0f;
        }

        internal void Restore() => IsScaled = false;

        private void Update()
        {
            if (IsScaled && CurrentOptions.Duration > 0f && (_elapsed += Time.deltaTime) >= CurrentOptions.Duration) Restore();
            var goal = IsScaled ? OriginalScale * CurrentOptions.Factor : OriginalScale;
            var speed = IsScaled ? CurrentOptions.Speed : CurrentOptions.RestoreSpeed;
            Target.localScale = Vector3.MoveTowards(Target.localScale, goal, speed * OriginalScale.magnitude * Time.deltaTime);
        }
    }

    public static class ScaleManager
    {
        /// <summary>Raised with the old object, its replacement and the replacement's controller; nothing
        /// respawns in the stand-in.</summary>
#pragma warning disable CS0067
        public static event Action<GameObject, GameObject, ScaleController>? ObjectRespawned;
#pragma warning restore CS0067

        public static ScaleController? GetController(GameObject target) => target.GetComponent<ScaleController>();

        public static bool IsScaled(GameObject target) => GetController(target)?.IsScaled ?? false;

        public static bool ApplyIfNotScaled(GameObject target, ScaleOptions options)
        {
            if (IsScaled(target)) return false;
            ForceApply(target, options);
            return true;
        }

        public static void ForceApply(GameObject target, ScaleOptions options) =>
            (GetController(target) ?? target.AddComponent<ScaleController>()).Apply(options);

        public static void ForceUpdateOptions(GameObject target, ScaleOptions options)
        {
            if (GetController(target) is { } controller) controller.CurrentOptions = options;
        }

        public static void ForceRestore(GameObject target) => GetController(target)?.Restore();
    }
}
