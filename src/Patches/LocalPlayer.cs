using GameNetcodeStuff;
using Unity.Netcode;

namespace LethalRPG.Patches;

/// <summary>
/// Every player-centric patch starts with this: we own that player, there is a game manager,
/// and it agrees that this is the local player controller.
/// </summary>
internal static class LocalPlayer
{
    /// <summary>
    /// IsOwner alone is not enough; the manager's localPlayerController must be this exact
    /// instance.
    /// </summary>
    internal static bool Is(PlayerControllerB player)
        => player.IsOwner && GameNetworkManager.Instance != null
        && GameNetworkManager.Instance.localPlayerController == player;
}
