/*
 * Defines the catalog of player upgrades as one array of UpgradeDef objects, each built by a small
 * factory. There are three kinds: leveled stats, one-level unique skills, and ultimate skills that
 * need two prerequisites. The factories fill in display text, aliases, default prices, level
 * limits, effect ranges and a formatter that turns an effect value and a level into a short total
 * for display. Optional tunable values are attached afterward through With. Every lookup goes
 * through that array: Get indexes it by the enum's integer value, OnPage filters it by category
 * and settings, Prerequisites reports what a skill needs, and Find and Candidates resolve typed
 * words to entries by alias.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using LCInput = LethalCompanyInputUtils.Api.Inputs;

namespace LethalRPG
{
    /// <summary>
    /// Static catalog of every upgrade plus lookups over it; it holds no per-player state, which
    /// callers pass in as RpgSettings and PlayerProgress where needed.
    /// </summary>
    public static class Upgrades
    {
        /// <summary>
        /// Starting item slot count. Inventory levels add to it, and it is also Inventory's
        /// EffectMax, so the per-level effect can be at most 4 slots.
        /// </summary>
        public const int BaseSlots = 4;
        /// <summary>
        /// Ceiling on the total slot count shown for Inventory. With 4 base slots and the default 1
        /// slot per level over 4 levels the total is 8. A per-level effect of 4 at level 4 reaches
        /// exactly 20, and anything larger is cut to 20 in the display.
        /// </summary>
        public const int MaxTotalSlots = 20;
        /// <summary>
        /// Base health that Vitality levels add on top of.
        /// </summary>
        public const int BaseHealth = 100;

        /// <summary>
        /// Every upgrade definition. Get reads this array as All[(int)type], so each entry must sit
        /// at the position equal to its UpgradeType value; inserting, removing or reordering an
        /// entry without matching the enum makes lookups return the wrong upgrade. The array
        /// reference is readonly but its UpgradeDef objects are not, and With and UltimateSkill
        /// mutate them while it is built. Leveled entries pass max level, base cost, cost
        /// multiplier, effect per level, then the lowest and highest allowed effect. Skill entries
        /// pass price, XP price, and the prerequisite with its level.
        /// </summary>
        public static readonly UpgradeDef[] All = new UpgradeDef[]
        {
            Leveled(UpgradeType.Stamina, UpgradeCategory.Body, "Stamina", new[] { "stamina", "sprint", "endurance" },
                "Sprint longer before getting exhausted.", "Sprint duration bonus per level (0.15 = +15%).",
                5, 50, 1.5f, 0.15f, 0.01f, 1.0f, Percent),
            Leveled(UpgradeType.Strength, UpgradeCategory.Body, "Strength", new[] { "strength", "str", "weight", "carry" },
                "Heavy items slow you down less.", "Reduction of the weight penalty per level (0.12 = -12%). Capped by MaxReduction.",
                5, 60, 1.5f, 0.12f, 0.01f, 1.0f, Capped(UpgradeType.Strength, "weight")).With(Cap(1f)),
            Leveled(UpgradeType.Vitality, UpgradeCategory.Body, "Vitality", new[] { "vitality", "health", "hp", "life" },
                "Raises your maximum health.", "Extra max health per level (vanilla max health is 100).",
                5, 75, 1.5f, 20f, 1f, 100f, (e, l) => (BaseHealth + (int)System.Math.Round(e * l)) + " HP"),
            Leveled(UpgradeType.Inventory, UpgradeCategory.Tools, "Inventory", new[] { "inventory", "slots", "slot", "bag" },
                "Additional item slots.", "Extra item slots per level (total is capped at 20; the HUD shows 8 per row).",
                4, 150, 2f, 1f, 1f, BaseSlots, (e, l) => System.Math.Min(MaxTotalSlots, BaseSlots + (int)System.Math.Round(e) * l) + " slots"),
            Leveled(UpgradeType.Agility, UpgradeCategory.Body, "Agility", new[] { "agility", "speed", "agi", "movement" },
                "Move faster.", "Movement speed bonus per level (0.05 = +5%).",
                5, 60, 1.5f, 0.05f, 0.01f, 0.5f, Percent),
            Leveled(UpgradeType.Jump, UpgradeCategory.Body, "Jump", new[] { "jump", "jumping" },
                "Jump higher.", "Jump force bonus per level (0.06 = +6%).",
                3, 40, 1.5f, 0.06f, 0.01f, 0.5f, Percent),
            Leveled(UpgradeType.Recovery, UpgradeCategory.Body, "Recovery", new[] { "recovery", "regen", "regeneration" },
                "Stamina regenerates faster.", "Stamina regeneration bonus per level (0.2 = +20%).",
                5, 50, 1.5f, 0.2f, 0.05f, 1.0f, Percent),
            UniqueSkill(UpgradeType.Packmule, "Packmule", new[] { "packmule", "mule", "twohanded", "twohand", "porter" },
                "Two-handed items go into your inventory like normal items, so you can switch slots and pick up more.",
                300, 40, UpgradeType.Strength, 3, "2-hand items in slots").With(
                    Param("MaxTwoHandedItems", "max two-handed items", "How many two-handed items can be carried freely at once (0 = unlimited).", 0f, 0f, 10f, true)),
            Leveled(UpgradeType.Climber, UpgradeCategory.Body, "Climber", new[] { "climber", "climb", "ladder" },
                "Climb ladders faster.", "Ladder climbing speed bonus per level (0.2 = +20%).", 5, 30, 1.5f, 0.2f, 0.05f, 1.0f, Percent),
            Leveled(UpgradeType.Sneak, UpgradeCategory.Tools, "Sneak", new[] { "sneak", "stealth", "quiet" },
                "Your footsteps can be heard from less far away.", "Footstep noise range reduction per level (0.12 = -12%). Capped by MaxReduction.",
                5, 60, 1.5f, 0.12f, 0.01f, 0.5f, Capped(UpgradeType.Sneak, "noise")).With(Cap(0.9f, 1f)),
            Leveled(UpgradeType.Electrician, UpgradeCategory.Tools, "Electrician", new[] { "electrician", "battery", "batteries" },
                "Batteries of held items last longer.", "Battery life bonus per level (0.25 = +25%).",
                4, 40, 1.5f, 0.25f, 0.05f, 1.0f, Percent),
            Leveled(UpgradeType.Lungs, UpgradeCategory.Body, "Lungs", new[] { "lungs", "oxygen", "breath", "swim" },
                "Hold your breath longer under water.", "Oxygen duration bonus per level (0.25 = +25%).",
                4, 30, 1.5f, 0.25f, 0.05f, 1.0f, Percent),
            Leveled(UpgradeType.Nerves, UpgradeCategory.Tools, "Nerves", new[] { "nerves", "fear", "sanity", "insanity" },
                "Fear builds up slower when you are alone.", "Fear gain reduction per level (0.15 = -15%). Capped by MaxReduction.",
                5, 40, 1.5f, 0.15f, 0.01f, 0.5f, Capped(UpgradeType.Nerves, "fear")).With(Cap(0.9f, 1f)),
            Leveled(UpgradeType.Handyman, UpgradeCategory.Tools, "Handyman", new[] { "handyman", "hands", "interact", "hold" },
                "Hold interactions (valves, levers, prying) finish faster.", "Hold interaction speed bonus per level (0.25 = +25%).",
                4, 40, 1.5f, 0.25f, 0.05f, 1.0f, Percent),
            Leveled(UpgradeType.Medic, UpgradeCategory.Body, "Medic", new[] { "medic", "heal", "healing" },
                "Slowly heal after not taking damage for a few seconds (above 20 HP).", "Health regenerated per second per level.",
                5, 60, 1.5f, 0.2f, 0.05f, 2f, (e, l) => System.FormattableString.Invariant($"+{e * l:0.#} HP/s"))
                .With(Param("RegenDelaySeconds", "delay after damage", "Seconds without taking damage before healing starts.", 6f, 0f, 30f, false)),
            Leveled(UpgradeType.Analyst, UpgradeCategory.Tools, "Analyst", new[] { "analyst", "scan", "scanner" },
                "Your scanner reaches further.", "Scan range bonus per level (0.25 = +25%).", 4, 40, 1.5f, 0.25f, 0.05f, 1.0f, Percent),
            UniqueSkill(UpgradeType.SecondWind, "Second Wind", new[] { "secondwind", "second", "wind", "survive" },
                "A limited number of times per day you survive lethal damage and simple instant kills (nutcracker kick, turrets, explosions, traps, vehicles). Monsters that grab you still kill you.",
                350, 50, UpgradeType.Vitality, 3, "survive lethal hits").With(
                    Param("ChargesPerDay", "charges per day", "How often per day a lethal hit is survived.", 1f, 1f, 5f, true),
                    Param("HealthLeft", "HP left", "Health you are left with after a saved hit.", 1f, 1f, 50f, true)),
            UniqueSkill(UpgradeType.FastHands, "Fast Hands", new[] { "fasthands", "fast", "quick" },
                "Switching slots and picking items up is faster.", 200, 25, UpgradeType.Inventory, 1, "fast switch & grab").With(
                    Param("SwitchSpeedMultiplier", "slot switch speed", "How much faster the slot switch cooldown runs out (3 = three times as fast).", 3f, 1f, 10f, false),
                    Param("GrabTimeFactor", "grab time", "Factor for the pick-up animation time (0.5 = half as long).", 0.5f, 0.1f, 1f, false)),
            UniqueSkill(UpgradeType.NightOwl, "Night Owl", new[] { "nightowl", "night", "owl", "vision" },
                "Much stronger night vision inside the facility.", 250, 30, UpgradeType.Nerves, 2, "strong night vision").With(
                    Param("BrightnessMultiplier", "brightness", "Multiplier for the night vision light intensity.", 4f, 1f, 20f, false),
                    Param("RangeMultiplier", "range", "Multiplier for the night vision light range.", 1.75f, 1f, 5f, false)),
            UniqueSkill(UpgradeType.Lockpicker, "Lockpicker", new[] { "lockpicker", "lockpick", "lock", "pick" },
                "Open locked doors by holding interact for a few seconds (faster with Handyman).", 300, 40, UpgradeType.Handyman, 2, "pick locked doors").With(
                    Param("Seconds", "seconds", "Seconds needed to pick a lock (divided by the Handyman bonus).", 10f, 1f, 60f, false)),
            Leveled(UpgradeType.Brawler, UpgradeCategory.Tools, "Brawler", new[] { "brawler", "melee", "shovel" },
                "Shovels and signs hit harder; a kitchen knife gets half the bonus.", "Extra melee damage per level (vanilla shovel damage is 1; a kitchen knife gets half). A fraction per level (e.g. 0.5) adds up over the hits on the same monster.",
                3, 100, 2f, 1f, 0.5f, 3f, BrawlerTotal),
            Leveled(UpgradeType.Surefooted, UpgradeCategory.Body, "Surefooted", new[] { "surefooted", "footing", "mud", "quicksand" },
                "Mud, water, quicksand and webs slow you down less, and you sink slower.", "Reduction of terrain slowdown and sinking speed per level (0.15 = -15%). Capped by MaxReduction.",
                5, 40, 1.5f, 0.15f, 0.01f, 0.5f, Capped(UpgradeType.Surefooted, "slowdown")).With(Cap(0.9f, 1f)),
            Leveled(UpgradeType.CrouchWalk, UpgradeCategory.Body, "Crouch Walk", new[] { "crouchwalk", "crouch", "sneakwalk" },
                "Move faster while crouching.", "Crouching speed bonus per level (0.1 = +10%, vanilla crouching is 33% slower).", 5, 30, 1.5f, 0.1f, 0.01f, 0.5f, Percent),
            Leveled(UpgradeType.Marksman, UpgradeCategory.Tools, "Marksman", new[] { "marksman", "shotgun", "reload" },
                "Reload the shotgun faster.", "Reload time reduction per level (0.15 = -15%). Capped by MaxReduction.",
                3, 60, 1.5f, 0.15f, 0.05f, 0.3f, Capped(UpgradeType.Marksman, "reload")).With(Cap(0.7f, 0.9f)),
            UniqueSkill(UpgradeType.XRayScan, "X-Ray Scan", new[] { "xray", "x-ray", "xrayscan" },
                "Your scanner shows scrap through walls.", 300, 40, UpgradeType.Analyst, 3, "scan scrap thru walls"),
            UniqueSkill(UpgradeType.Adrenaline, "Adrenaline", new[] { "adrenaline", "adrenalin", "rush" },
                "While critically injured (below 10 HP, until you heal back to 20) you no longer limp, can sprint with little or no stamina cost and run faster.",
                250, 35, UpgradeType.Recovery, 2, "sprint when hurt").With(
                    Param("SpeedBonus", "speed bonus", "Extra movement speed while critically injured (0.2 = +20%).", 0.2f, 0f, 1f, false),
                    Param("StaminaCostFactor", "stamina cost", "Stamina cost of sprinting while critically injured (0 = free, 1 = normal).", 0f, 0f, 1f, false)),
            UniqueSkill(UpgradeType.Compass, "Compass", new[] { "compass", "exit" },
                "Inside the facility, the HUD shows the direction and walking distance to the nearest exit, main entrance or fire exit, with UP or DOWN when the way leads to another floor.", 150, 20, UpgradeType.Analyst, 1, "exit direction"),
            UniqueSkill(UpgradeType.IronGrip, "Iron Grip", new[] { "irongrip", "grip", "flea", "snareflea", "fox", "kidnapper", "kidnapperfox", "tulip", "tulipsnake" },
                "When a snare flea or a kidnapper fox grabs you, you keep all your items (and their weight); hit the fox's tongue to break free. Tulip snakes can still cling to you, but cannot lift you into the air.",
                200, 30, UpgradeType.Strength, 2, "grip vs flea/fox/snake"),
            UltimateSkill(UpgradeType.HunterSense, "Hunter Sense", new[] { "huntersense", "hunter", "sense", "enemyscan" },
                "Your scanner also shows enemies through walls.", 1000, 180, UpgradeType.XRayScan, 1, UpgradeType.Analyst, 4, "scan enemies thru walls"),
            UltimateSkill(UpgradeType.LightningRod, "Lightning Rod", new[] { "lightningrod", "lightning", "rod", "storm" },
                "Lightning never targets the metal items you carry (random strikes can still hit you).", 800, 150, UpgradeType.IronGrip, 1, UpgradeType.Electrician, 4, "metal is not targeted"),
            UltimateSkill(UpgradeType.BlastShield, "Blast Shield", new[] { "blastshield", "blast", "explosion", "shield" },
                "Explosions (mines, lightning, meteors, missiles) no longer kill you outright; you take damage instead.", 1200, 200, UpgradeType.SecondWind, 1, UpgradeType.Vitality, 5, "survive explosions").With(
                    Param("Damage", "damage", "Damage taken instead of dying to an explosion.", 60f, 0f, 99f, true)),
            UltimateSkill(UpgradeType.RallyingPresence, "Rallying Presence", new[] { "rallyingpresence", "rally", "presence", "aura" },
                "Teammates near you regenerate stamina faster and are less shocked when monsters show up.", 1000, 170, UpgradeType.Adrenaline, 1, UpgradeType.Nerves, 4, "team stamina & calm").With(
                    Param("Range", "range (m)", "Radius of the aura in meters.", 15f, 5f, 50f, false),
                    Param("StaminaBonus", "stamina regen bonus", "Extra stamina regeneration for teammates in range (0.3 = +30%).", 0.3f, 0f, 2f, false),
                    Param("FearReduction", "fear reduction", "Weaker fear shock (monster sightings) for teammates in range (0.4 = -40%).", 0.4f, 0f, 1f, false)),
            UltimateSkill(UpgradeType.Appraiser, "Appraiser", new[] { "appraiser", "appraise", "value", "loot" },
                "Scrap you pick up outside the ship gains value (once per item).", 1200, 200, UpgradeType.Packmule, 1, UpgradeType.Strength, 4, "more scrap value").With(
                    Param("ValueBonus", "value bonus", "Extra scrap value (0.15 = +15%).", 0.15f, 0.01f, 1f, false)),
            UltimateSkill(UpgradeType.SalvageInsurance, "Salvage Insurance", new[] { "salvageinsurance", "salvage", "insurance", "keepscrap" },
                "If the whole crew dies, the scrap on the ship is not lost. Protects the whole crew as long as one player in the lobby owns it.", 1200, 200, UpgradeType.IronGrip, 1, UpgradeType.Inventory, 3, "keep ship scrap on wipe").With(
                    Param("KeepShare", "kept share", "Share of the scrap on the ship that survives a crew wipe (1 = all of it).", 1f, 0.1f, 1f, false)),
            UniqueSkill(UpgradeType.BioMonitor, "Bio Monitor", new[] { "biomonitor", "bio", "infection", "fever", "cadaver" },
                "Your HUD shows how far a cadaver infection has spread in you, whether you are healing, and the countdown once it is about to burst out.", 150, 20, UpgradeType.Medic, 2, "infection display"),
            Leveled(UpgradeType.LongReach, UpgradeCategory.Tools, "Long Reach", new[] { "longreach", "reach" },
                "Pick up items and use switches and doors from further away.", "Grab and interaction range bonus per level (0.15 = +15%).",
                4, 50, 1.5f, 0.15f, 0.05f, 0.5f, Percent),
            Leveled(UpgradeType.BargainHunter, UpgradeCategory.Tools, "Bargain Hunter", new[] { "bargainhunter", "bargain", "discount", "haggle" },
                "Items, vehicles and ship upgrades you buy at the terminal are cheaper (moon routes are not).", "Store price reduction per level (0.05 = -5%). Capped by MaxReduction.",
                5, 80, 1.5f, 0.05f, 0.01f, 0.2f, Capped(UpgradeType.BargainHunter, "store prices")).With(Cap(0.5f, 0.9f)),
            UniqueSkill(UpgradeType.Wristwatch, "Wristwatch", new[] { "wristwatch", "watch", "clock", "time" },
                "The clock stays visible inside the facility.", 150, 15, UpgradeType.Electrician, 1, "clock inside"),
            UniqueSkill(UpgradeType.Prospector, "Prospector", new[] { "prospector", "prospect", "scrapleft" },
                "On a moon, your HUD shows how many scrap items are still inside the facility and outside, and what they are worth.", 200, 25, UpgradeType.Analyst, 2, "scrap left on HUD"),
            UniqueSkill(UpgradeType.DangerSense, "Danger Sense", new[] { "dangersense", "danger", "hunted" },
                "Your HUD warns you when a monster is hunting you, and names it.", 250, 35, UpgradeType.Nerves, 3, "warns when hunted"),
            UniqueSkill(UpgradeType.ConcussiveBlows, "Concussive Blows", new[] { "concussiveblows", "concussive", "concussion", "stun" },
                "Hits with a shovel or sign also stun the monster for a moment (each monster at most once every few seconds). A kitchen knife stuns too, half as often.", 250, 35, UpgradeType.Brawler, 2, "melee hits stun").With(
                    Param("StunTime", "stun strength", "How long a hit stuns: 1 is about 2 seconds for most monsters.", 0.75f, 0.2f, 3f, false),
                    Param("CooldownSeconds", "cooldown (s)", "Seconds before the same monster can be stunned by a hit again (twice as long after a kitchen knife's stun).", 6f, 1f, 30f, false)),
            UltimateSkill(UpgradeType.FieldHacker, "Field Hacker", new[] { "fieldhacker", "hacker", "hack" },
                "Hold E next to a turret, landmine or spike trap to switch it off, or while looking at a big security door to open or close it, like typing its code at the terminal.", 1200, 200, UpgradeType.Lockpicker, 1, UpgradeType.Handyman, 4, "hack traps & doors").With(
                    Param("Seconds", "seconds", "Seconds needed to hack (divided by the Handyman bonus).", 3f, 0.5f, 20f, false)),
            UltimateSkill(UpgradeType.CoilBreaker, "Coil Breaker", new[] { "coilbreaker", "coil", "coils", "coilhead", "coilheads" },
                "Hold E while looking at a coil head to shut it down for a while: it slumps over, cannot hurt anyone and can be walked through. Long cooldown.", 1000, 180, UpgradeType.ConcussiveBlows, 1, UpgradeType.Brawler, 3, "shut down coil heads").With(
                    Param("Seconds", "seconds", "Seconds of holding E needed to shut a coil head down (divided by the Handyman bonus).", 2f, 0.5f, 20f, false),
                    Param("Duration", "shutdown (s)", "Seconds a coil head stays shut down.", 30f, 5f, 120f, false),
                    Param("CooldownSeconds", "cooldown (s)", "Seconds before the same player can shut down a coil head again (counted by the host).", 300f, 30f, 1800f, false)),
            UniqueSkill(UpgradeType.Quartermaster, "Quartermaster", new[] { "quartermaster", "quota", "haul" },
                "In the ship and in orbit, your HUD shows the scrap on board and what it is worth, and whether it covers what is left of the quota (at full value).", 200, 25, UpgradeType.BargainHunter, 2, "ship scrap vs quota"),
            UniqueSkill(UpgradeType.TrainedEyes, "Trained Eyes", new[] { "trainedeyes", "eyes", "fog" },
                "Fog is thinner for you: you see further in foggy weather, in a moon's own fog, in the facility's fog and where the steam of burst pipes hangs as fog. Monsters and other players see as before.", 250, 30, UpgradeType.Marksman, 2, "see through fog").With(
                    Param("VisibilityMultiplier", "fog visibility", "How much further you see through fog (2.5 = two and a half times as far).", 2.5f, 1f, 10f, false)),
            UniqueSkill(UpgradeType.GunkProof, "Gunk Proof", new[] { "gunkproof", "gunk", "slime" },
                "Backwater Gunkfish spit clears off your visor faster, and its slime makes you slip less. Other players still see the slime on you.", 200, 25, UpgradeType.Surefooted, 2, "gunk & slime").With(
                    Param("VisorClearSpeed", "visor clear speed", "How much faster the spit on your visor clears (2 = twice as fast).", 2f, 1f, 10f, false),
                    Param("SlipReduction", "slip reduction", "How much less the slime makes you slip (0.5 = half, 1 = not at all).", 0.5f, 0f, 1f, false)),
            UniqueSkill(UpgradeType.PestControl, "Pest Control", new[] { "pestcontrol", "pest", "weedkiller", "weed" },
                "While you spray the weed killer, cadaver plants and Vain Shrouds shrink and die faster, its tank lasts longer, and an infected teammate you spray heals more per spray. Spray paint stays as it is.", 250, 30, UpgradeType.Medic, 2, "weed killer boost").With(
                    Param("KillSpeed", "kill speed", "How much faster the cadaver plants and Vain Shrouds you spray die (2 = twice as fast).", 2f, 1f, 10f, false),
                    Param("TankSaving", "tank saving", "How much less of the weed killer's tank you use while spraying (0.5 = half, so it lasts twice as long).", 0.5f, 0f, 0.9f, false),
                    Param("HealSpeed", "heal speed", "How much more of a teammate's cadaver infection each spray heals (2 = twice as much).", 2f, 1f, 10f, false)),
            UniqueSkill(UpgradeType.GentleCollector, "Gentle Collector", new[] { "gentlecollector", "gentle", "toys" },
                "Noisy scrap, such as toys that play a sound when picked up, goes off less often when you pick it up, and no longer every time you take it out of your pocket. Every player hears the same.", 200, 25, UpgradeType.Sneak, 2, "quiet toys").With(
                    Param("QuietChance", "quiet chance", "How much less often noisy scrap goes off when you take it in hand (0.5 = half as often, 1 = never; out of the pocket it rolls at every value, also at 0).", 0.5f, 0f, 1f, false)),
            UniqueSkill(UpgradeType.SoftLanding, "Soft Landing", new[] { "softlanding", "soft", "landing", "fall" },
                "Falls hurt you less: you take only part of the game's fall damage, so at every preset even the highest fall no longer kills you from full health. A pit that swallows you still kills.", 200, 25, UpgradeType.Jump, 2, "less fall damage").With(
                    Param("FallDamage", "fall damage", "How much of the game's fall damage you still take (0.75 = three quarters, 0 = none; the highest fall deals 100).", 0.75f, 0f, 1f, false)),
            UniqueSkill(UpgradeType.GhostStep, "Ghost Step", new[] { "ghoststep", "ghost", "silent" },
                "While you crouch, monsters hear your footsteps much less far, by default not at all. Players still hear them, and the noise of items, landings and your voice stays as it is.", 250, 30, UpgradeType.CrouchWalk, 2, "silent crouch").With(
                    Param("NoiseLeft", "noise left", "How far monsters still hear your footsteps while you crouch, as a share of the range they hear them without the skill (0 = not at all, 1 = as far; Sneak shortens it as before).", 0f, 0f, 1f, false)),
            UniqueSkill(UpgradeType.Overcharge, "Overcharge", new[] { "overcharge", "zapgun", "zap" },
                "While you hold a monster with your Zap Gun, the gun heats up more slowly and the beam's pull grows harder more slowly, so you can keep the monster stunned longer. Range, battery use and cooldown stay as they are.", 250, 30, UpgradeType.Electrician, 2, "stronger zap gun").With(
                    Param("HeatSpeed", "heat speed", "How fast your Zap Gun heats up while you hold a monster, as a share of the game's speed (0.5 = half as fast, 0 = never, 1 = as fast; it cools down as in the game).", 0.5f, 0f, 1f, false),
                    Param("PullGrowth", "pull growth", "How fast the pull of your Zap Gun's beam grows harder while you hold a monster, as a share of the game's speed (0.5 = half as fast, 0 = never, 1 = as fast).", 0.5f, 0f, 1f, false)),
            UniqueSkill(UpgradeType.Mechanic, "Mechanic", new[] { "mechanic", "cruiser", "vehicle" },
                "While you drive the Cruiser, it takes less damage from crashes, bumps and monsters, and the weed killer you spray at its oil pipe repairs more of it per pour. Every player sees the same health.", 250, 30, UpgradeType.Handyman, 2, "tougher cruiser").With(
                    Param("DamageTaken", "damage taken", "How much of the game's damage the Cruiser takes while you drive it (0.5 = half, 0 = none, 1 = all; a crash that destroys it at once still does).", 0.5f, 0f, 1f, false),
                    Param("RepairSpeed", "repair speed", "How much more health each pour of the weed killer you spray at the Cruiser's oil pipe adds (2 = twice the game's 4).", 2f, 1f, 10f, false))
        };

        /// <summary>
        /// Builds one tunable value for a skill; Key is the name the value is read back by, as
        /// Capped does with MaxReduction. Min and Max are stored as given, with no check that
        /// Default lies between them. isInt defaults to false and is set for whole-number values
        /// such as charges per day.
        /// </summary>
        private static SkillParam Param(string key, string label, string description, float value, float min, float max, bool isInt = false) =>
            new SkillParam { Key = key, Label = label, Description = description, Default = value, Min = min, Max = max, IsInt = isInt };

        /// <summary>
        /// Shared MaxReduction parameter for the capped reduction upgrades, which Capped reads back
        /// to clamp the shown total. The minimum is always 0.1 and only the default and upper limit
        /// vary. For example, Marksman's Cap(0.7f, 0.9f) defaults to 70% and can be raised to 90%,
        /// while Strength's Cap(1f) allows a full 100% reduction.
        /// </summary>
        private static SkillParam Cap(float value, float max = 1f) =>
            Param("MaxReduction", "max reduction", "Upper limit for the total reduction of all levels together (0.9 = 90%).", value, 0.1f, max);

        /// <summary>
        /// Extension used inside the array initializer so parameters can be attached while
        /// chaining. It overwrites Params instead of appending, so a second With on the same
        /// definition discards the first set. It mutates and returns the same object rather than a
        /// copy.
        /// </summary>
        private static UpgradeDef With(this UpgradeDef def, params SkillParam[] parameters) { def.Params = parameters; return def; }

        /// <summary>
        /// Formatter factory for reductions that have a cap. The cap is read from RpgState each
        /// time the text is built, not when the array is created, so the display follows the
        /// current setting. Example: Sneak at 0.12 per level and level 5 gives 0.6, below its 0.9
        /// cap, so "-60% noise". Strength at level 10 would give 1.2, clamped to 1, so "-100%
        /// weight".
        /// </summary>
        private static Func<float, int, string> Capped(UpgradeType type, string what) => (e, l) =>
            "-" + Math.Round(Math.Min(RpgState.Param(type, "MaxReduction"), e * l) * 100) + "% " + what;

        /// <summary>
        /// Shows effect times level as a whole percentage, e.g. 0.15 per level at level 3 gives
        /// "+45%". Math.Round rounds exact midpoints to the even neighbour by default, so an exact
        /// x.5 percent can round down.
        /// </summary>
        private static string Percent(float effect, int level) => "+" + Math.Round(effect * level * 100) + "%";

        /// <summary>
        /// Adds the bonus from RpgSettings.BrawlerBonus to a base of 1 damage per hit and prints up
        /// to two decimals in invariant culture, so the decimal separator is a dot in every locale.
        /// </summary>
        private static string BrawlerTotal(float effect, int level) =>
            System.FormattableString.Invariant($"{1f + RpgState.Settings.BrawlerBonus(effect, level):0.##} dmg/hit");

        /// <summary>
        /// Factory for a multi-level upgrade. The numbers go unchanged into the Default* fields and
        /// EffectMin/EffectMax, with no check that effectPerLevel lies inside that range. The
        /// format function receives an effect and a level and returns the total shown to players.
        /// </summary>
        private static UpgradeDef Leveled(UpgradeType type, UpgradeCategory category, string displayName, string[] aliases, string description,
            string effectDescription, int maxLevel, int baseCost, float costMultiplier, float effectPerLevel, float effectMin, float effectMax,
            Func<float, int, string> format)
        {
            // The first alias becomes the Id, so the alias array must not be empty. XP price,
            // prerequisites and Params are not set here; Params is only filled when With is
            // chained after this call, as Strength and Medic do.
            return new UpgradeDef
            {
                Type = type, Category = category, Id = aliases[0], DisplayName = displayName, Aliases = aliases,
                Description = description, EffectDescription = effectDescription,
                DefaultMaxLevel = maxLevel, DefaultBaseCost = baseCost, DefaultCostMultiplier = costMultiplier,
                DefaultEffectPerLevel = effectPerLevel, EffectMin = effectMin, EffectMax = effectMax, FormatTotal = format
            };
        }

        /// <summary>
        /// Factory for a skill bought once. The price becomes DefaultBaseCost, and with a max level
        /// of 1 and a multiplier of 1 there is no cost growth. requires and requiredLevel name its
        /// single prerequisite; Packmule, for example, needs Strength at level 3.
        /// </summary>
        private static UpgradeDef UniqueSkill(UpgradeType type, string displayName, string[] aliases, string description,
            int price, int xpPrice, UpgradeType requires, int requiredLevel, string shortEffect)
        {
            // Effect per level and its range are all pinned to 1 and EffectDescription is empty,
            // since a skill has no per-level effect. FormatTotal ignores both of its arguments and
            // returns the captured shortEffect text. The first alias again becomes the Id.
            return new UpgradeDef
            {
                Type = type, Category = UpgradeCategory.Unique, Id = aliases[0], DisplayName = displayName, Aliases = aliases,
                Description = description, EffectDescription = "",
                DefaultMaxLevel = 1, DefaultBaseCost = price, DefaultCostMultiplier = 1, DefaultEffectPerLevel = 1, EffectMin = 1, EffectMax = 1,
                FormatTotal = (e, l) => shortEffect,
                DefaultXpPrice = xpPrice, Requires = requires, DefaultRequiredLevel = requiredLevel
            };
        }

        /// <summary>
        /// Builds an ultimate as a unique skill first, so it inherits the single level, the fixed
        /// effect and the first prerequisite, then adds a second prerequisite. Example: Hunter
        /// Sense needs X-Ray Scan at level 1 and Analyst at level 4.
        /// </summary>
        private static UpgradeDef UltimateSkill(UpgradeType type, string displayName, string[] aliases, string description,
            int price, int xpPrice, UpgradeType requires, int requiredLevel, UpgradeType requires2, int requiredLevel2, string shortEffect)
        {
            var def = UniqueSkill(type, displayName, aliases, description, price, xpPrice, requires, requiredLevel, shortEffect);
            // Overwrites the Unique category that UniqueSkill set. This must come after that call,
            // or the entry would be listed on the Unique page by OnPage.
            def.Category = UpgradeCategory.Ultimate;
            // Second prerequisite; Prerequisites checks it next to the first, using the level from
            // RpgSettings.RequiredLevel2.
            def.Requires2 = requires2;
            // Default level for the second prerequisite, kept apart from DefaultRequiredLevel so
            // each requirement has its own value.
            def.DefaultRequiredLevel2 = requiredLevel2;
            return def;
        }

        /// <summary>
        /// Plain array index with no match check: a value outside the array throws
        /// IndexOutOfRangeException, and a misordered array returns another upgrade's definition.
        /// </summary>
        public static UpgradeDef Get(UpgradeType type) => All[(int)type];

        /// <summary>
        /// Definitions whose Unique flag is set show only their name; others append the level, e.g.
        /// Stamina at level 3 gives "Stamina 3".
        /// </summary>
        public static string Describe(UpgradeType type, int level) => Get(type).Unique ? Get(type).DisplayName : Get(type).DisplayName + " " + level;
        /// <summary>
        /// Fixed page order for browsing: Body, Tools, Unique, Ultimate. OnPage fills each page
        /// from its category.
        /// </summary>
        public static readonly UpgradeCategory[] Pages = { UpgradeCategory.Body, UpgradeCategory.Tools, UpgradeCategory.Unique, UpgradeCategory.Ultimate };

        /// <summary>
        /// Keeps the order of All and builds a new list on every call. An upgrade appears on its
        /// page when it is enabled, or when settings.LeftTo returns a non-null value for it even
        /// while it is disabled.
        /// </summary>
        public static List<UpgradeDef> OnPage(UpgradeCategory page, RpgSettings settings)
            => All.Where(u => u.Category == page && (settings.IsEnabled(u.Type) || settings.LeftTo(u.Type) != null)).ToList();

        /// <summary>
        /// Lazy iterator yielding up to two (prerequisite, required level, met) tuples. Nothing
        /// runs until it is enumerated, so settings and progress are read at that moment. Example
        /// with defaults: Packmule needs Strength 3, so a player at Strength 2 gets (Strength, 3,
        /// false).
        /// </summary>
        public static IEnumerable<(UpgradeType Type, int Required, bool Met)> Prerequisites(UpgradeType type, RpgSettings settings, PlayerProgress progress)
        {
            var def = Get(type);
            // The required level comes from settings rather than the definition, so a configured
            // value wins. Zero or less means there is no first requirement, and nothing is yielded
            // for it.
            var required = settings.RequiredLevel(type);
            // Met uses settings.LevelOf for the player's current level; being above the
            // requirement also counts as met.
            if (required > 0) yield return (def.Requires, required, settings.LevelOf(progress, def.Requires) >= required);
            // Checked independently of the first slot, so the sequence can hold zero, one or two
            // entries.
            var required2 = settings.RequiredLevel2(type);
            if (required2 > 0) yield return (def.Requires2, required2, settings.LevelOf(progress, def.Requires2) >= required2);
        }

        /// <summary>
        /// Resolves a typed word to one upgrade: an exact alias match first, otherwise a single
        /// prefix match, otherwise null.
        /// </summary>
        public static UpgradeDef Find(string word)
        {
            // Null, empty or whitespace input returns null here, before Trim or ToLowerInvariant
            // would be called on a null string.
            if (string.IsNullOrWhiteSpace(word)) return null;
            // The aliases in All are written in lowercase, so invariant lowering makes matching
            // case-insensitive, e.g. "STR" matches Strength.
            word = word.Trim().ToLowerInvariant();
            // An exact alias wins even when it is also a prefix of other aliases, and exact
            // aliases shorter than 3 letters, such as "hp", still match. Otherwise the prefix list
            // must hold exactly one entry: "pack" gives Packmule, but "sne" matches both Sneak
            // ("sneak") and Crouch Walk ("sneakwalk") and returns null. If two entries shared an
            // alias, the one earlier in All would win.
            return All.FirstOrDefault(u => u.Aliases.Contains(word)) is { } exact ? exact
                : Candidates(word) is { Count: 1 } prefix ? prefix[0] : null;
        }

        /// <summary>All upgrades whose alias starts with what the player typed (at least 3 letters).</summary>
        public static List<UpgradeDef> Candidates(string word)
        {
            // Repeats Find's normalising so this method can be called directly with raw input;
            // null becomes an empty string instead of throwing.
            word = (word ?? "").Trim().ToLowerInvariant();
            // Words under 3 letters give an empty list rather than matching almost everything.
            // Each upgrade is listed once, in All order, even when several of its aliases match.
            // An exact alias is included too, since every string starts with itself.
            // string.StartsWith(string) compares culture-sensitively.
            return word.Length < 3 ? new List<UpgradeDef>() : All.Where(u => u.Aliases.Any(a => a.StartsWith(word))).ToList();
        }
    }
}
