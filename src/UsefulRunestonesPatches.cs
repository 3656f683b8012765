/*
 * Joins the runtime to the game: Harmony patches, found by the plugin's PatchAll, that hand the
 * game's RuneStone and Vegvisir interactions and its incoming routed messages on to the runtime.
 */
using HarmonyLib;

namespace UsefulRunestones
{
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    internal static class RuneStoneInteractPatch
    {
        /// <summary>
        /// Keeps the stone's location name as it was before Interact ran, for the postfix.
        /// </summary>
        private static void Prefix(RuneStone __instance, out string __state)
        {
            __state = __instance.m_locationName;
        }

        private static void Postfix(RuneStone __instance, bool hold, string __state)
        {
            UsefulRunestonesRuntime.TryApplyRunestoneGlobalPins(__instance, hold, __state);
        }
    }

    [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
    internal static class VegvisirInteractPatch
    {
        private static void Postfix(Vegvisir __instance, Humanoid character, bool hold, bool __result)
        {
            UsefulRunestonesRuntime.TryApplyVegvisirGlobalEffects(__instance, character, hold, __result);
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
    internal static class ZRoutedRpcRoutedRpcPatch
    {
        /// <summary>
        /// False drops a pin message whose routed header does not hold up.
        /// </summary>
        private static bool Prefix(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg)
        {
            return UsefulRunestonesRuntime.ShouldProcessRunestoneGlobalPinRoutedRpc(__instance, rpc, pkg);
        }
    }
}
