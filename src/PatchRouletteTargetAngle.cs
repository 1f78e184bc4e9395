/*
 * Harmony prefix on EnemySpinny.GetAndSyncRandomRotationRPC that stores the incoming target angle,
 * in degrees, per spinner instance in Plugin.rouletteAngles and also as the latest global value,
 * then logs it.
 */
using HarmonyLib;
using UnityEngine;

namespace garsaRio
{
    [HarmonyPatch(typeof(EnemySpinny), "GetAndSyncRandomRotationRPC")]
    public class PatchRouletteTargetAngle
    {
        private static void Prefix(EnemySpinny __instance, float _targetAngleDegrees)
        {
            Plugin.rouletteAngles.GetOrCreateValue(__instance).TargetAngle = _targetAngleDegrees;
            Plugin.LastRouletteTargetAngle = _targetAngleDegrees;
            Plugin.Logger?.LogDebug($"Target angle for {__instance.gameObject.name}: {_targetAngleDegrees}°");
        }
    }
}
