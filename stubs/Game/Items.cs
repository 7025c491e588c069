// Stand-in for the game's items: GrabbableObject with its Item data and Battery, and the animated item, shovel, knife and shotgun.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public bool isScrap, twoHanded, isConductiveMetal, requiresBattery;
    public float weight = 1f;
    // Seconds a full battery lasts while the item is in use.
    public float batteryUsage = 60f;
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed, isBeingUsed, deactivated;
    public bool isInFactory, isInShipRoom, isInElevator, scrapPersistedThroughRounds;
    public int scrapValue;
    public Battery insertedBattery;

    // A battery item in use drains its battery over itemProperties.batteryUsage seconds and stops when it is empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isBeingUsed && itemProperties.requiresBattery && insertedBattery != null && !insertedBattery.empty)
        {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            if (insertedBattery.charge <= 0f)
            {
                insertedBattery.empty = true;
                isBeingUsed = false;
            }
        }
    }

    public virtual void LateUpdate()
    {
    }

    // The grabbing client's part of a grab: the player already holds it, and it is equipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabItemOnClient()
    {
        isHeld = true;
        EquipItem();
    }

    public virtual void EquipItem()
    {
        isPocketed = false;
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }

    // A swing from the holder's eye: the first collider in reach that can be hit takes it.
    protected void HitInFront(PlayerControllerB holder, int force, int hitID, float reach)
    {
        Transform eye = holder.gameplayCamera.transform;
        if (Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, reach, -1))
        {
            IHittable target = hit.collider.GetComponentInParent<IHittable>();
            if (target != null && !ReferenceEquals(target, holder))
            {
                target.Hit(force, eye.forward, holder, true, hitID);
            }
        }
    }
}

// Goes off (its grab animation and sound) on a roll when equipped; an item taken back out of the pocket goes on.
public class AnimatedItem : GrabbableObject
{
    public Animator itemAnimator;
    public string grabItemBoolString = "Grab";
    public int chanceToTriggerAnimation = 50;
    private bool wasInPocket;
    private System.Random itemRandomChance = new System.Random();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        base.EquipItem();
        if (!wasInPocket)
        {
            if (itemRandomChance.Next(0, 100) > chanceToTriggerAnimation)
            {
                itemAnimator.SetBool(grabItemBoolString, false);
                return;
            }
        }
        else
        {
            wasInPocket = false;
        }
        itemAnimator.SetBool(grabItemBoolString, true);
    }

    public override void PocketItem()
    {
        base.PocketItem();
        wasInPocket = true;
        itemAnimator.SetBool(grabItemBoolString, false);
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    private PlayerControllerB previousPlayerHeldBy;

    public override void EquipItem()
    {
        base.EquipItem();
        previousPlayerHeldBy = playerHeldBy;
    }

    // The end of a swing: hit id 1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        if (!cancel)
        {
            HitInFront(previousPlayerHeldBy, shovelHitForce, 1, 1.5f);
        }
    }
}

public class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;
    private PlayerControllerB previousPlayerHeldBy;

    public override void EquipItem()
    {
        base.EquipItem();
        previousPlayerHeldBy = playerHeldBy;
    }

    // A stab: hit id 5.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
        if (!cancel)
        {
            HitInFront(previousPlayerHeldBy, knifeHitForce, 5, 1.2f);
        }
    }
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool isReloading;

    public void StartReloadGun()
    {
        if (!isReloading && shellsLoaded < 2)
        {
            StartCoroutine(reloadGunAnimation());
        }
    }

    // Raise the gun, push a shell in, close it, bring it back up.
    private IEnumerator reloadGunAnimation()
    {
        isReloading = true;
        yield return new WaitForSeconds(0.3f);
        yield return new WaitForSeconds(0.95f);
        shellsLoaded++;
        yield return new WaitForSeconds(0.45f);
        yield return new WaitForSeconds(0.3f);
        isReloading = false;
    }
}
