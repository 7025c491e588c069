// Stand-in for the game's enemies: EnemyAI with its EnemyType and hit box, and the enemies the mod patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public float PowerLevel = 1f;
    public bool canBeStunned = true, canBeDestroyed, isDaytimeEnemy;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public Collider mainCollider;
    public Transform eye;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer -= Time.deltaTime;
        }
    }

    // The local hit goes out to every client (here: at once) as HitEnemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemy();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy && enemyType.canBeDestroyed)
        {
            Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setToStunned ? setStunnedByPlayer : null;
    }
}

// An enemy's hit box: hits and shocks go to its EnemyAI.
public class EnemyAICollisionDetect : MonoBehaviour, IHittable, IShockableWithGun
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

// The kidnapper fox: while it drags its target, the target drops what it holds; a stun lets go.
public class BushWolfEnemy : EnemyAI
{
    public bool draggingPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (draggingPlayer && targetPlayer != null)
        {
            targetPlayer.DropAllHeldItemsAndSync();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        if (setToStunned && draggingPlayer)
        {
            draggingPlayer = false;
            targetPlayer.inShockingMinigame = false;
        }
    }
}

// The snare flea: it clings to a player's head, who drops everything.
public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClingToPlayer(PlayerControllerB playerScript)
    {
        clingingToPlayer = playerScript;
        playerScript.DropAllHeldItems();
    }
}

// The tulip snake: clung to a player, it takes off with them.
public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    public bool activatedFlight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLiftingClungPlayer()
    {
        activatedFlight = true;
        clingingToPlayer.jetpackControls = true;
    }
}

// The coil head: a cooldown powers it down for onCooldownPhase seconds.
public class SpringManAI : EnemyAI
{
    public float onCooldownPhase;
    private bool setOnCooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCoilheadOnCooldownClientRpc(bool setTrue)
    {
        setOnCooldown = setTrue;
        onCooldownPhase = setTrue ? 20f : 0f;
    }

    public override void Update()
    {
        base.Update();
        if (setOnCooldown && (onCooldownPhase -= Time.deltaTime) <= 0f)
        {
            SetCoilheadOnCooldownClientRpc(false);
        }
    }
}

// The stingray: its slime makes the floor slippery under a player.
public class StingrayAI : EnemyAI
{
    public float slimeSlipperiness = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePlayerSlipOnSlime(PlayerControllerB playerScript)
    {
        playerScript.slipperyFloor = slimeSlipperiness;
    }
}

// One player's cadaver infection: the meter fills, then the burst meter; healing counts down while it is healed.
public class PlayerInfection
{
    public bool infected;
    public float infectionMeter, burstMeter, healing;
}

// The cadaver growth: its weeds (the children under it) and every player's infection.
public class CadaverGrowthAI : EnemyAI
{
    public PlayerInfection[] playerInfections;

    private void Awake()
    {
        playerInfections = new PlayerInfection[StartOfRound.Instance.allPlayerScripts.Length];
        for (int i = 0; i < playerInfections.Length; i++)
        {
            playerInfections[i] = new PlayerInfection();
        }
    }

    public override void Update()
    {
        base.Update();
        foreach (PlayerInfection infection in playerInfections)
        {
            infection.healing = Mathf.Max(0f, infection.healing - Time.deltaTime);
        }
    }

    // Heals amount a second; an emptied meter ends the infection.
    public void HealInfection(int playerId, float amount)
    {
        PlayerInfection infection = playerInfections[playerId];
        infection.healing = 0.5f;
        infection.infectionMeter = Mathf.Max(0f, infection.infectionMeter - amount * Time.deltaTime);
        if (infection.infectionMeter <= 0f)
        {
            infection.infected = false;
            infection.burstMeter = 0f;
        }
    }

    // The weed and all under it wither; when nothing of the growth stands any more, it dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveWeedFromTile(GameObject weed)
    {
        List<Transform> parts = new List<Transform>();
        weed.GetComponentsInChildren(true, parts);
        foreach (Transform part in parts)
        {
            part.gameObject.SetActive(false);
        }
        gameObject.GetComponentsInChildren(false, parts);
        if (parts.Count <= 1)
        {
            KillEnemy();
        }
    }
}
