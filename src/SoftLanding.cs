using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>Softer landings: lowers the damage taken by players who own the upgrade.</summary>
    internal static class SoftLanding
    {
        /// <summary>The damage to apply, lowered when the player owns the upgrade; the original damage if anything fails.</summary>
        public static int FallDamage( int damage, PlayerControllerB player )
            => Guard.Run( Guard.SoftLanding, Damage, damage, player, damage );

        internal static int Damage( int damage, PlayerControllerB player )
        {
            // Dead players, missing players and players without the upgrade take the full hit.
            if( player == null || player.isPlayerDead || !RpgState.Has( player, UpgradeType.SoftLanding ) )
                return damage;
            return Lowered( damage, RpgState.Param( UpgradeType.SoftLanding, "FallDamage" ) );
        }

        /// <summary>The hit scaled by the share kept, never more than the hit itself.</summary>
        internal static int Lowered( int damage, float share )
        {
            // Share is clamped to 0..1, so the result never exceeds the hit.
            var cap = Mathf.Clamp01( share );
            // The small bias keeps products like 10 * 0.3 that land just under a whole number from
            // flooring one lower. Zero or negative damage passes through unchanged.
            return damage <= 0 || float.IsNaN( cap ) ? damage : Math.Min( damage, (int) Math.Floor( damage * cap + .0001f ) );
        }
    }
}
