// Stand-in for the game's spray can (weed killer mode) and zap gun (PatcherTool) with what a gun can shock.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public interface IShockableWithGun
{
}

public class SprayPaintItem : GrabbableObject
{
    public bool isWeedKillerSprayBottle, isSpraying;
    // 1 is a full tank; the weed killer empties in 15 seconds of spraying.
    public float sprayCanTank = 1f;
    public float sprayRange = 4f;

    // While the weed killer sprays: the tank drains, and what is in front shrinks (a cadaver plant at
    // 2.2, a weed at 1.7) or, for a player, has the infection healed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LateUpdate()
    {
        base.LateUpdate();
        if (!isSpraying || !isWeedKillerSprayBottle)
        {
            return;
        }
        sprayCanTank = Mathf.Max(0f, sprayCanTank - Time.deltaTime / 15f);
        if (sprayCanTank <= 0f)
        {
            isSpraying = false;
            return;
        }
        Transform eye = playerHeldBy.gameplayCamera.transform;
        if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, sprayRange, -1))
        {
            return;
        }
        PlayerControllerB player = hit.collider.GetComponentInParent<PlayerControllerB>();
        CadaverGrowthAI growth = hit.collider.GetComponentInParent<CadaverGrowthAI>();
        if (player != null)
        {
            HealPlayerInfection(player);
        }
        else if (growth != null && hit.transform == growth.transform)
        {
            ResizeMatrix(hit.transform, 2.2f, true);
        }
        else if (growth != null)
        {
            ResizeMatrix(hit.transform, 1.7f, true);
        }
    }

    // Grows or shrinks a plant part by rate tenths a second; a plant shrunk away dies, a weed leaves its tile.
    private void ResizeMatrix(Transform target, float rate, bool shrink)
    {
        float size = target.localScale.x + (shrink ? -rate : rate) * Time.deltaTime / 10f;
        if (size > 0f)
        {
            target.localScale = new Vector3(size, size, size);
            return;
        }
        CadaverGrowthAI growth = target.GetComponentInParent<CadaverGrowthAI>();
        if (target == growth.transform)
        {
            growth.KillEnemy();
        }
        else
        {
            growth.RemoveWeedFromTile(target.gameObject);
        }
    }

    // The spray heals the player's infection by 0.1 a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealPlayerInfection(PlayerControllerB player)
    {
        FindObjectOfType<CadaverGrowthAI>().HealInfection((int)player.playerClientId, 0.1f);
    }
}

// The zap gun: while it shocks, the pull grows and the gun heats up, faster on a long shock and on an
// enemy; overheated, it lets go.
public class PatcherTool : GrabbableObject
{
    public bool isShocking;
    public float gunOverheat, timeSpentShocking;
    public IShockableWithGun shockedTargetScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LateUpdate()
    {
        base.LateUpdate();
        if (!isShocking)
        {
            gunOverheat = Mathf.Max(0f, gunOverheat - Time.deltaTime / 5f);
            return;
        }
        timeSpentShocking += Time.deltaTime;
        gunOverheat += Time.deltaTime / 14f;
        if (timeSpentShocking > 3f)
        {
            gunOverheat += Time.deltaTime / 10f;
        }
        if (shockedTargetScript is EnemyAICollisionDetect)
        {
            gunOverheat += Time.deltaTime / 20f;
        }
        if (gunOverheat >= 1f)
        {
            isShocking = false;
            shockedTargetScript = null;
            timeSpentShocking = 0f;
        }
    }
}
