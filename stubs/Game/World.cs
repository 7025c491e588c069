// Stand-in for the game's level objects: doors, big doors and hackable devices, entrances, the mine lift, steam valves, the storm, the cruiser, interact triggers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public DoorLock twinDoor;
    private NavMeshObstacle navMeshObstacle;

    private void Awake()
    {
        navMeshObstacle = GetComponent<NavMeshObstacle>();
    }

    public void UnlockDoorSyncWithServer()
    {
        isLocked = false;
    }
}

// A collider that stands for the door it points at.
public class TriggerPointToDoor : MonoBehaviour
{
    public DoorLock pointToDoor;
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string disabledHoverTip = "";
}

// A big door, turret, mine or spike trap under a terminal code. A code opens or shuts a powered big door;
// any object called then reboots for codeAccessCooldownTimer seconds.
public class TerminalAccessibleObject : NetworkBehaviour
{
    public string objectCode;
    public bool isBigDoor;
    public float codeAccessCooldownTimer = 7f;
    private bool inCooldown;
    private float currentCooldownTimer;
    private bool isDoorOpen;
    private bool isPoweredOn = true;

    public void CallFunctionFromTerminal()
    {
        if (inCooldown || (isBigDoor && !isPoweredOn))
        {
            return;
        }
        if (isBigDoor)
        {
            isDoorOpen = !isDoorOpen;
        }
        inCooldown = true;
        currentCooldownTimer = codeAccessCooldownTimer;
    }

    private void Update()
    {
        if (inCooldown && (currentCooldownTimer -= Time.deltaTime) <= 0f)
        {
            inCooldown = false;
        }
    }
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
}

public class Turret : NetworkBehaviour
{
}

public class SpikeRoofTrap : NetworkBehaviour
{
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public Transform elevatorInsidePoint, elevatorBottomPoint, elevatorTopPoint;
}

public class SteamValveHazard : NetworkBehaviour
{
    public GameObject spawnParticleWhenCracked;
    public Animator fogAnimator;
}

// The storm picks one of the level's metal items, charges it with static for a few seconds, then strikes:
// whoever holds it is electrocuted.
public class StormyWeather : MonoBehaviour
{
    public ParticleSystem staticElectricityParticle;
    private List<GrabbableObject> metalObjects = new List<GrabbableObject>();
    private GrabbableObject targetingMetalObject;
    private GameObject setStaticToObject;
    private GrabbableObject setStaticGrabbableObject;
    private float nextStrikeTime;

    private void OnEnable()
    {
        metalObjects = FindObjectsOfType<GrabbableObject>().Where(item => item.itemProperties != null && item.itemProperties.isConductiveMetal).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (targetingMetalObject == null)
        {
            if (metalObjects.Count > 0 && Time.time >= nextStrikeTime)
            {
                targetingMetalObject = metalObjects[Random.Range(0, metalObjects.Count)];
                setStaticGrabbableObject = targetingMetalObject;
                setStaticToObject = targetingMetalObject.gameObject;
                staticElectricityParticle.Play();
                nextStrikeTime = Time.time + 3f;
            }
            return;
        }
        if (Time.time < nextStrikeTime)
        {
            return;
        }
        if (targetingMetalObject.isHeld)
        {
            targetingMetalObject.playerHeldBy.DamagePlayer(100, true, true, CauseOfDeath.Electrocution);
        }
        targetingMetalObject = null;
        setStaticToObject = null;
        staticElectricityParticle.Stop();
        nextStrikeTime = Time.time + 10f;
    }
}

// The company cruiser: crashes wear its health down for good, and oil pours it back up to the base.
public class VehicleController : NetworkBehaviour
{
    public int carHP = 30, baseCarHP = 30;
    public bool carDestroyed;
    public PlayerControllerB currentDriver;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealPermanentDamage(int damageAmount, Vector3 damagePosition = default)
    {
        carHP = carHP - damageAmount;
        if (carHP <= 0)
        {
            carDestroyed = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEngineOil()
    {
        carHP = Mathf.Min(carHP + 4, baseCarHP);
    }
}
