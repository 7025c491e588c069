// Body and movement skills, and the Inventory skill: each skill changes
// the player through the game's own methods, called as the game calls them or run by frames, when
// the player owns it, and not when the player does not.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalRPG.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalRPG.Tests
{
    /// <summary>
    /// Each test builds its scene through Game and Engine, then checks the player's numbers after
    /// frames or game calls. GameObjects made by Item and Ear are kept in made, and xUnit's call to
    /// Dispose after each test destroys them.
    /// </summary>
    public class BodySkillTests : IDisposable
    {
        /// <summary>
        /// Expected values are written in steps of Dt, the same step given to Engine.Frame and
        /// Engine.Run. So a distance is speed × Dt and a meter change is rate × Dt.
        /// </summary>
        private const float Dt = Lobby.FrameSeconds;
        private readonly List<GameObject> made = new List<GameObject>();

        public void Dispose()
        {
            // Objects already destroyed compare equal to null in Unity and are skipped.
            foreach (var thing in made) if (thing != null) Object.Destroy(thing);
        }

        // ---- Stamina, Recovery, Adrenaline: the sprint meter ----

        [Fact]
        public void StaminaEndsExhaustionAtALowerMeter()
        {
            var player = Game.Host();
            // Without Stamina, one frame at 0.175 leaves the player exhausted.
            Assert.True(Exhausted(player, 0.175f));
            Game.Own("stamina 5");
            // Update reads 0.175 as 0.1 + 0.075 × 1.75, above the 0.2 the game waits for.
            Assert.False(Exhausted(player, 0.175f));
        }

        [Fact]
        public void RecoveryRefillsTheMeterFaster()
        {
            var player = Game.Host();
            // From 0.5 the meter gains Dt/15 in a frame, which is a full refill in 15 s. Recovery
            // 1 scales that gain by 1.2, not the meter itself.
            Assert.Equal(0.5f + Dt / 15f, Rest(player), 4);
            Game.Own("recovery 1");
            Assert.Equal(0.5f + Dt / 15f * 1.2f, Rest(player), 4);
        }

        [Fact]
        public void AdrenalineLetsACriticallyInjuredPlayerSprintFreeWithoutALimp()
        {
            var player = Game.Host();
            // Hurt and sprinting with no skills: 4.6 walk speed × 2.25 for the sprint × 0.6 for
            // the limp, and the sprint costs part of the full meter.
            var (moved, meter) = SprintHurt(player);
            Assert.Equal(4.6f * 2.25f * 0.6f * Dt, moved, 3);
            Assert.True(meter < 1f);

            Game.Own("recovery 2", "adrenaline");
            (moved, meter) = SprintHurt(player);
            // No limp, +20% speed, and no stamina cost.
            Assert.Equal(4.6f * 1.2f * 2.25f * Dt, moved, 3);
            Assert.Equal(1f, meter);
        }

        // ---- Strength ----

        [Fact]
        public void StrengthLightensTheLoad()
        {
            var player = Game.Host();
            player.carryWeight = 2f;
            // With carryWeight 2 a frame covers 4.6 / 2 × Dt. With Strength 1 the divisor is 1.88
            // while carryWeight still reads 2, so the skill changes how the weight slows the
            // player, not the weight.
            Assert.Equal(4.6f / 2f * Dt, Walk(player), 4);
            Game.Own("strength 1");
            Assert.Equal(4.6f / 1.88f * Dt, Walk(player), 4);
            Assert.Equal(2f, player.carryWeight);
        }

        // ---- Vitality, Second Wind, Blast Shield ----

        [Fact]
        public void VitalityRaisesTheHealthCapAndKeepsItThroughAHit()
        {
            var player = Game.Host();
            StartOfRound.Instance.StartGame();
            player.DamagePlayer(10);
            // Health is at 90 before Vitality is owned, so the next step shows how owning it moves
            // current health.
            Assert.Equal(90, player.health);

            Game.Own("vitality 1");
            // The cap went from 100 to 120 and the health moved up with it.
            Assert.Equal(110, player.health);
            // The game clamps the 105 left to its own 100; Vitality gives back what its cap allows.
            player.DamagePlayer(5);
            Assert.Equal(105, player.health);
        }

        [Fact]
        public void SecondWindLeavesHealthAfterALethalHit()
        {
            var player = Game.Host();
            StartOfRound.Instance.StartGame();
            // With no skills, a 200 hit with the Mauling cause kills.
            player.DamagePlayer(200, true, true, CauseOfDeath.Mauling);
            Assert.True(player.isPlayerDead);

            StartOfRound.Instance.ReviveDeadPlayers();
            Game.Own("vitality 3", "second wind");
            // Vitality 3 puts the cap at 160, so 300 is still lethal, yet Second Wind leaves 1
            // health instead of death.
            player.DamagePlayer(300, true, true, CauseOfDeath.Mauling);
            Assert.False(player.isPlayerDead);
            Assert.Equal(1, player.health);
        }

        [Fact]
        public void SecondWindTurnsListedKillsIntoHitsOncePerDay()
        {
            var player = Game.Host();
            Game.Own("vitality 3", "second wind");
            StartOfRound.Instance.StartGame();

            // In this test Kicking, Gunshots and Crushing act as listed causes and Mauling does
            // not. The first listed kill of the day becomes a hit down to 1 health.
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Kicking);
            Assert.False(player.isPlayerDead);
            Assert.Equal(1, player.health);
            Engine.Run(40, Dt); // past the grace window
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Gunshots);
            Assert.True(player.isPlayerDead); // the day's one charge is spent

            StartOfRound.Instance.ReviveDeadPlayers();
            Assert.Equal(160, player.health); // 100 plus Vitality's 60
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Assert.True(player.isPlayerDead); // not a listed cause

            StartOfRound.Instance.ReviveDeadPlayers();
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
            Assert.False(player.isPlayerDead); // the charge came back with the new day
        }

        [Fact]
        public void BlastShieldTurnsABlastIntoDamage()
        {
            var player = Game.Host();
            StartOfRound.Instance.StartGame();
            // Without Blast Shield a Blast kill goes through.
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
            Assert.True(player.isPlayerDead);

            StartOfRound.Instance.ReviveDeadPlayers();
            Game.Own("vitality 5", "second wind", "blast shield");
            // Vitality adds 20 per level in these tests: 120 at level 1, 160 at level 3, 200 at
            // level 5.
            Assert.Equal(200, player.health);
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
            Assert.False(player.isPlayerDead);
            // The blast costs 60 of the 200 health instead of the life.
            Assert.Equal(140, player.health);
        }

        // ---- Inventory ----

        [Fact]
        public void InventoryAddsSlotsTheHudShowsAndThePlayerCanScrollTo()
        {
            var player = Game.Host();
            var hud = HUDManager.Instance;
            Assert.Equal(4, player.ItemSlots.Length);
            // With the game's four slots, a scroll from the last slot, 3, wraps to 0.
            Assert.Equal(0, Scroll(player, 3));

            Game.Own("inventory 2");
            // Inventory 2 adds two slots. The HUD's frame and icon arrays grow with them, and the
            // sixth frame is shown.
            Assert.Equal(6, player.ItemSlots.Length);
            Assert.Equal(6, hud.itemSlotIconFrames.Length);
            Assert.Equal(6, hud.itemSlotIcons.Length);
            Assert.True(hud.itemSlotIconFrames[5].gameObject.activeSelf);
            // Six frames in one row, centred on the game's row, one frame pitch apart.
            Assert.Equal(-150f, hud.itemSlotIconFrames[0].rectTransform.anchoredPosition.x, 3);
            // From −150 to 150 over five gaps gives a pitch of 60.
            Assert.Equal(150f, hud.itemSlotIconFrames[5].rectTransform.anchoredPosition.x, 3);
            // Slot 3 is no longer the last, so the scroll goes on to 4.
            Assert.Equal(4, Scroll(player, 3));

            var item = Item("Flask");
            // The new sixth slot, index 5, takes an item and puts it in hand as slots 0 to 3 do.
            player.SwitchToItemSlot(5, item);
            Assert.Same(item, player.currentlyHeldObjectServer);
        }

        [Fact]
        public void SwitchingPastTheLastSlotGrowsTheSlotsFirst()
        {
            var player = Game.Host();
            // A socketless client 1 joins, and allPlayerScripts[1] is its player, whose slot count
            // the host has not heard yet.
            NetworkManager.Singleton.AddRemoteClient(1);
            var other = StartOfRound.Instance.allPlayerScripts[1];
            // The host hears that P2 selected slot 6 before it knows P2's slot count.
            other.SwitchToSlotClientRpc(5);
            Assert.Equal(5, other.currentItemSlot);
            // Selecting index 5 first grew that player's slots from four to six.
            Assert.Equal(6, other.ItemSlots.Length);
            // The HUD can select slot 6 too, but shows only the local player's four.
            Assert.Equal(6, HUDManager.Instance.itemSlotIconFrames.Length);
            Assert.False(HUDManager.Instance.itemSlotIconFrames[5].gameObject.activeSelf);
            Assert.Equal(4, player.ItemSlots.Length);
        }

        [Fact]
        public void ALateJoinerMakesRoomForItemsHeldInExtraSlots()
        {
            // The test runs as a client, so the RPC below arrives as the joiner hears it.
            Game.JoinAsClient("Joiner");
            var round = StartOfRound.Instance;
            var item = Item("Bell");
            item.NetworkObject.Spawn();
            // The host tells the joiner that P1 holds the bell in slot 7.
            round.SyncAlreadyHeldObjectsClientRpc(new[] { item.NetworkObjectId }, new[] { 0 }, new[] { 6 },
                (int)NetworkManager.Singleton.LocalClientId);
            // Slot index 6 needs seven slots, so P1's array grows from four to seven to take the
            // bell.
            Assert.Equal(7, round.allPlayerScripts[0].ItemSlots.Length);
            Assert.Same(item, round.allPlayerScripts[0].ItemSlots[6]);
        }

        [Fact]
        public void ALeaversSlotGoesBackToFour()
        {
            Game.Host();
            var other = Game.Join(1);
            Game.OwnFor("2", "inventory 2");
            // Inventory 2, owned through OwnFor with "2", shows on the player that Join(1)
            // returned.
            Assert.Equal(6, other.ItemSlots.Length);

            NetworkManager.Singleton.RemoveRemoteClient(1);
            // Removing client 1 shrinks that player's slots back to the game's four.
            Assert.Equal(4, other.ItemSlots.Length);
        }

        [Fact]
        public void AnInventoryModInTheLobbyBlocksTheUpgrade()
        {
            var player = Game.Host();
            // The remote player's hello names an inventory mod, HotbarPlus.
            Game.Join(1, hello: RpgNetwork.Hello + " inventory=HotbarPlus");
            // Debug commands are switched on so that "rpg debug budget" can fund the buy.
            Plugin.Cfg.DebugCommands.Value = true;
            Lobby.Type("rpg debug budget 100000");
            // A refused command answers with "!! " and an accepted one with ">> ". The refusal
            // holds while that player is in the lobby, and ten frames later the slots are still
            // four.
            Assert.StartsWith("!! ", Lobby.Type("rpg buy inventory"));
            Engine.Run(10, Dt);
            Assert.Equal(4, player.ItemSlots.Length);

            NetworkManager.Singleton.RemoveRemoteClient(1);
            // Once the player with the mod has left, the same buy goes through and adds one slot.
            Assert.StartsWith(">> ", Lobby.Type("rpg buy inventory"));
            Assert.Equal(5, player.ItemSlots.Length);
        }

        // ---- StatApplier factors ----

        [Fact]
        public void AgilityRaisesMovementSpeed()
        {
            var player = Game.Host();
            // 4.6 is the walk speed with no skills.
            Assert.Equal(4.6f * Dt, Walk(player), 4);
            Game.Own("agility 1");
            // Unlike Strength with the weight, Agility writes into movementSpeed itself: 4.6 ×
            // 1.05.
            Assert.Equal(4.6f * 1.05f, player.movementSpeed, 4);
            Assert.Equal(4.6f * 1.05f * Dt, Walk(player), 4);
        }

        [Fact]
        public void CrouchWalkSpeedsUpOnlyWhileCrouching()
        {
            var player = Game.Host();
            Game.Own("crouch walk 1");
            // Standing, Crouch Walk 1 changes nothing. Crouched it adds 10%, and standing up takes
            // that away again on the next frame.
            Assert.Equal(4.6f * Dt, Walk(player), 4);
            player.isCrouching = true;
            Assert.Equal(4.6f * 1.1f * Dt, Walk(player), 4);
            player.isCrouching = false;
            Assert.Equal(4.6f * Dt, Walk(player), 4);
        }

        [Fact]
        public void JumpRaisesJumpForce()
        {
            var player = Game.Host();
            // 13 is the jump force with no skills, and Jump 1 multiplies it by 1.06.
            Assert.Equal(13f, player.jumpForce);
            Game.Own("jump 1");
            Assert.Equal(13f * 1.06f, player.jumpForce, 4);
        }

        [Fact]
        public void ClimberRaisesClimbSpeed()
        {
            var player = Game.Host();
            // Climber 1 multiplies the base climb speed of 4 by 1.2.
            Assert.Equal(4f, player.climbSpeed);
            Game.Own("climber 1");
            Assert.Equal(4f * 1.2f, player.climbSpeed, 4);
        }

        [Fact]
        public void LongReachGrabsAnItemBeyondTheGamesReach()
        {
            var player = Game.Host();
            // The bottle stands 3.3 m ahead at 1.6 m high with a collider. That is beyond a
            // grabDistance of 3, so no grab starts.
            Item("Bottle", new Vector3(0f, 1.6f, 3.3f));
            player.BeginGrabObject();
            Assert.False(player.isGrabbingObjectAnimation);

            Game.Own("long reach 1");
            // 3 × 1.15 is 3.45, past the bottle's 3.3 m.
            Assert.Equal(3f * 1.15f, player.grabDistance, 4);
            player.BeginGrabObject();
            Assert.True(player.isGrabbingObjectAnimation);
        }

        [Fact]
        public void NightOwlBrightensNightVision()
        {
            var player = Game.Host();
            Game.Own("nerves 2");
            // Nerves 2 alone leaves night vision at intensity 1; Night Owl then sets intensity 4
            // and range 17.5.
            Assert.Equal(1f, player.nightVision.intensity);
            Game.Own("night owl");
            Assert.Equal(4f, player.nightVision.intensity, 4);
            Assert.Equal(17.5f, player.nightVision.range, 4);
        }

        // ---- Packmule ----

        [Fact]
        public void PackmuleLetsAPlayerScrollAwayFromATwoHandedItem()
        {
            var player = Game.Host();
            var crate = Item("Crate", twoHanded: true);
            player.SwitchToItemSlot(0, crate);
            // Ten frames let the switch to slot 0 settle before the scroll. The two-handed item
            // then keeps the player on slot 0.
            Engine.Run(10, Dt);
            Assert.Equal(0, Scroll(player, 0));

            Game.Own("strength 3", "packmule");
            // With Packmule the same scroll moves on to slot 1 while the crate is held.
            Assert.Equal(1, Scroll(player, 0));
        }

        // ---- Sneak, Ghost Step: footsteps ----

        [Fact]
        public void SneakShortensHowFarFootstepsAreHeard()
        {
            var player = Game.Host();
            var ear = Ear(16f);
            player.PlayFootstepLocal();
            player.PlayFootstepServer();
            // Each footstep call, local and server, gives the listener 16 m away one DetectNoise.
            Assert.Equal(2, ear.Heard);

            Game.Own("sneak 1");
            // 17 m × 0.88 is under 16 m.
            player.PlayFootstepLocal();
            player.PlayFootstepServer();
            // With Sneak 1 neither call reaches the listener, so the count stays at 2.
            Assert.Equal(2, ear.Heard);
        }

        [Fact]
        public void GhostStepSilencesCrouchedFootsteps()
        {
            var player = Game.Host();
            var ear = Ear(1f);
            player.isCrouching = true;
            player.PlayFootstepLocal();
            // With no skills, a crouched footstep reaches the listener 1 m away.
            Assert.Equal(1, ear.Heard);

            Game.Own("crouch walk 2", "ghost step");
            player.PlayFootstepLocal();
            player.PlayFootstepServer();
            // With Ghost Step neither crouched call is heard, even at 1 m.
            Assert.Equal(1, ear.Heard);
            player.isCrouching = false;
            player.PlayFootstepLocal();
            // Standing again, the footstep is heard once more.
            Assert.Equal(2, ear.Heard);
        }

        // ---- Lungs ----

        [Fact]
        public void LungsMakeTheBreathLastLonger()
        {
            var player = Game.Host();
            player.isUnderwater = true;
            Engine.Frame(Dt);
            // One frame underwater takes Dt/12 from the timer, which makes a breath of 12 s
            // starting from 1.
            Assert.Equal(1f - Dt / 12f, player.drowningTimer, 5);

            Game.Own("lungs 1");
            // The timer goes back to 1 so the second frame starts where the first did.
            player.drowningTimer = 1f;
            Engine.Frame(Dt);
            // Lungs 1 stretches the breath to 15 s, so a frame takes Dt/15.
            Assert.Equal(1f - Dt / 15f, player.drowningTimer, 5);
        }

        // ---- Nerves, Rallying Presence ----

        [Fact]
        public void NervesSlowTheRiseOfFear()
        {
            var player = Game.Host();
            player.isInsideFactory = true;
            Engine.Frame(Dt);
            // Inside the factory, fear rises 0.2 per second, so one frame adds 0.2 × Dt.
            Assert.Equal(Dt * 0.2f, player.insanityLevel, 5);

            Game.Own("nerves 1");
            // insanityLevel is reset to 0 so the second frame shows the rate alone; Nerves 1 cuts
            // that rate by 15%.
            player.insanityLevel = 0f;
            Engine.Frame(Dt);
            Assert.Equal(Dt * 0.2f * 0.85f, player.insanityLevel, 5);
        }

        [Fact]
        public void ARallyingTeammateNearbyCalmsFearAndRefillsStamina()
        {
            var player = Game.Host();
            Game.Join(1);
            player.JumpToFearLevel(0.9f);
            // Before the teammate owns Rallying Presence, the fear level takes the full 0.9 and
            // the refill is the plain Dt/15.
            Assert.Equal(0.9f, StartOfRound.Instance.fearLevel);
            Assert.Equal(0.5f + Dt / 15f, Rest(player), 4);

            Game.OwnFor("2", "recovery 2", "adrenaline", "nerves 4", "rallying presence");
            // fearLevel is set back to 0 so the second jump is measured from the same start.
            StartOfRound.Instance.fearLevel = 0f;
            player.JumpToFearLevel(0.9f);
            // The teammate's skill scales the new fear by 0.6, so 0.9 becomes 0.54, and scales the
            // local refill by 1.3.
            Assert.Equal(0.9f * 0.6f, StartOfRound.Instance.fearLevel, 4);
            Assert.Equal(0.5f + Dt / 15f * 1.3f, Rest(player), 4);
        }

        // ---- Surefooted ----

        [Fact]
        public void SurefootedEasesHindranceAndSinking()
        {
            var player = Game.Host();
            player.isMovementHindered = 1;
            player.hinderedMultiplier = 2.5f;
            player.isSinking = true;
            player.sinkingSpeedMultiplier = 1f;
            // Walking while hindered divides the speed by twice hinderedMultiplier, so 4.6 / 5.
            // Sinking at multiplier 1 adds Dt to sinkingValue in a frame.
            Assert.Equal(4.6f / 5f * Dt, Walk(player), 4);
            Assert.Equal(Dt, player.sinkingValue, 5);

            Game.Own("surefooted 1");
            // sinkingValue is cleared so the next frame shows the new rate. The walk divisor
            // becomes 2 × 2.2 = 4.4.
            player.sinkingValue = 0f;
            // 2.5 eased by 15%: (1 + 4 × 0.85) / 2 = 2.2.
            Assert.Equal(4.6f / 4.4f * Dt, Walk(player), 4);
            Assert.Equal(Dt * 0.85f, player.sinkingValue, 5);
            // The skill eases the effect without writing into the game's hinderedMultiplier.
            Assert.Equal(2.5f, player.hinderedMultiplier);
        }

        // ---- Medic ----

        [Fact]
        public void MedicHealsAfterTheDelay()
        {
            var player = Game.Host();
            StartOfRound.Instance.StartGame();
            Engine.Frame(Dt);
            player.DamagePlayer(50);
            Engine.Run(200, Dt);
            // With no skill, 200 frames after a 50 hit bring no healing.
            Assert.Equal(50, player.health);

            Game.Own("medic 5");
            player.DamagePlayer(10);
            Engine.Run(110, Dt); // 5.5 s: still inside the 6 s delay
            Assert.Equal(40, player.health);
            Engine.Run(50, Dt); // 2.5 s more at 1 HP/s
            // 8 s after the hit is 2 s past the delay, so at most 2 HP are back. The range also
            // allows one HP less.
            Assert.InRange(player.health, 41, 42);
        }

        // ---- Soft Landing ----

        [Fact]
        public void SoftLandingLowersFallDamage()
        {
            var player = Game.Host();
            StartOfRound.Instance.StartGame();
            player.takingFallDamage = true;
            player.fallValue = -39f;
            player.PlayerHitGroundEffects();
            // With no skills, a landing at fallValue −39 costs 30 health.
            Assert.Equal(70, player.health);

            Game.Own("jump 2", "soft landing");
            // Health goes back to 100 so the second landing, with the same fallValue, is measured
            // from full.
            player.health = 100;
            player.PlayerHitGroundEffects();
            Assert.Equal(78, player.health); // 30 × 0.75, rounded down
        }

        // ---- Fast Hands ----

        [Fact]
        public void FastHandsShortenTheGrabAndTheSlotSwitch()
        {
            var player = Game.Host();
            Item("Cup", new Vector3(0f, 1.6f, 1.5f));
            // The cup at 1.5 m is in reach. The grab takes 8 frames with a grabObjectAnimationTime
            // of 0.4, and Fast Hands halves both, to 4 frames and 0.2.
            Assert.Equal(8, Grab(player));
            Assert.Equal(0.4f, player.grabObjectAnimationTime);
            // 0.15 s after the grab put the cup in hand: too soon to scroll on.
            Assert.Equal(0, Scroll(player, 0));

            Game.Own("inventory 1", "fast hands");
            Item("Plate", new Vector3(0f, 1.6f, 1f));
            Assert.Equal(4, Grab(player));
            Assert.Equal(0.2f, player.grabObjectAnimationTime, 4);
            // Inventory 1 gives five slots. The shorter switch lets the scroll from slot 1 reach
            // 2, where the cup's scroll stayed put.
            Assert.Equal(2, Scroll(player, 1));
        }

        // ---- helpers ----

        /// <summary>One frame standing, exhausted at the meter given; whether still exhausted.</summary>
        private static bool Exhausted(PlayerControllerB player, float meter)
        {
            player.isExhausted = true;
            player.sprintMeter = meter;
            Engine.Frame(Dt);
            return player.isExhausted;
        }

        /// <summary>One frame standing from a half meter; the meter after it.</summary>
        private static float Rest(PlayerControllerB player)
        {
            player.sprintMeter = 0.5f;
            Engine.Frame(Dt);
            return player.sprintMeter;
        }

        /// <summary>One frame walking forward; the distance covered.</summary>
        private static float Walk(PlayerControllerB player)
        {
            // Input is set for this one frame only and cleared after it, so later frames stand
            // still. The distance is read along z.
            player.moveInputVector = new Vector2(0f, 1f);
            float before = player.transform.position.z;
            Engine.Frame(Dt);
            player.moveInputVector = Vector2.zero;
            return player.transform.position.z - before;
        }

        /// <summary>One frame sprinting at 5 health, critically injured, from a full meter.</summary>
        private static (float moved, float meter) SprintHurt(PlayerControllerB player)
        {
            // Health 5 with criticallyInjured set brings the limp that the Adrenaline test's first
            // assert counts.
            player.health = 5;
            player.criticallyInjured = true;
            player.sprintMeter = 1f;
            player.isSprinting = true;
            float moved = Walk(player);
            // Sprinting is switched off again so that later frames are not sprints.
            player.isSprinting = false;
            return (moved, player.sprintMeter);
        }

        /// <summary>Interact on the item in sight, frames until it is in hand and two more; the frames the grab took.</summary>
        private static int Grab(PlayerControllerB player)
        {
            player.BeginGrabObject();
            Assert.True(player.isGrabbingObjectAnimation);
            int frames = 0;
            // The 40-frame cap ends the loop if the animation never stops.
            while (player.isGrabbingObjectAnimation && frames < 40)
            {
                Engine.Frame(Dt);
                frames++;
            }
            // The two extra frames run after the count and are not included in the result.
            Engine.Run(2, Dt);
            return frames;
        }

        /// <summary>A scroll of the mouse wheel from the slot given (after the switch cooldown); the slot selected after it.</summary>
        private static int Scroll(PlayerControllerB player, int from)
        {
            if (player.currentItemSlot != from)
            {
                player.SwitchToItemSlot(from);
                Engine.Run(10, Dt);
            }
            player.ScrollMouse_performed(new InputAction.CallbackContext(null, 1f));
            return player.currentItemSlot;
        }

        private GrabbableObject Item(string name, Vector3? at = null, bool twoHanded = false)
        {
            var thing = new GameObject(name);
            made.Add(thing);
            var item = thing.AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            item.itemProperties.twoHanded = twoHanded;
            // Only an item given a position is moved there and gets a 0.2 m box collider.
            // Otherwise it stays at the origin with no collider.
            if (at is Vector3 position)
            {
                thing.transform.position = position;
                thing.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            }
            return item;
        }

        /// <summary>A monster that listens, standing the distance given ahead of the local player.</summary>
        private Listener Ear(float distance)
        {
            var thing = new GameObject("Ear");
            made.Add(thing);
            thing.transform.position = new Vector3(0f, 0f, distance);
            var ear = thing.AddComponent<Listener>();
            // The listener is registered in RoundManager's SpawnedEnemies like a spawned monster.
            RoundManager.Instance.SpawnedEnemies.Add(ear);
            return ear;
        }

        private sealed class Listener : EnemyAI, INoiseListener
        {
            public int Heard;
            /// <summary>
            /// Every DetectNoise call counts one, whatever the loudness or position.
            /// </summary>
            public void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInSameSpot = 0, int noiseID = 0) => Heard++;
        }
    }
}
