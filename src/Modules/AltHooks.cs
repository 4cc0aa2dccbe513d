/*
 * Applies Pepsiman's alternate-kit rules through game hooks and stat callbacks. Init attaches a
 * TakeDamage hook and a global death handler. Stats, OnDamage and OnStrike are attached elsewhere.
 * A body counts as Pepsiman only when it carries a FizzTracker component. Stats turns buffs, the
 * passive and the perk into stat modifiers. OnDamage sorts Pepsiman's own hits by the inflictor's
 * name, to add Fizz or raise AltEvents. The Scale helpers return multipliers that depend on the
 * passive or perk.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using RoR2;
using PepsimanMod.Components;
using PepsimanMod.States.Alt;

namespace PepsimanMod.Modules
{
    public static class AltHooks
    {
        public static void Init()
        {
            // The hook runs before the original method, so a change it makes to damageInfo.damage
            // reaches the game's own damage handling.
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        public static void Stats(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // The Sticky Soda slow applies to any body, so it comes before the Pepsiman check that
            // ends the method for everyone else.
            if (sender && sender.HasBuff(Buffs.stickySoda)) args.moveSpeedReductionMultAdd += ScepterValues.sodaSlow;
            if (!IsPepsiman(sender)) return;
            // Drinking costs 30 armor while the buff lasts.
            if (sender.HasBuff(Buffs.drinking)) args.armorAdd -= 30f;
            // Overdrive and Pepsi Rush are separate buffs and add together when both are present.
            if (sender.HasBuff(Buffs.overdrive))
            {
                args.damageMultAdd += ScepterValues.overdriveDamage;
                args.attackSpeedMultAdd += ScepterValues.overdriveAttackSpeed;
                args.moveSpeedMultAdd += 0.3f;
                args.armorAdd += 60f;
            }
            if (sender.HasBuff(Buffs.pepsiRush))
            {
                args.damageMultAdd += 0.4f;
                args.attackSpeedMultAdd += 0.4f;
                args.moveSpeedMultAdd += 0.3f;
                args.armorAdd += 60f;
            }

            // How much of the Fizz armor is kept: none with Can Collector, half with All In.
            float armorKeep = AltPassive.Of(sender) == PassiveKind.CanCollector ? 0f : (AltPassive.PerkOf(sender) == PerkKind.AllIn ? 0.5f : 1f);
            // All three possible values already lie in 0 to 1, so the clamp changes nothing for
            // them.
            armorKeep = Mathf.Clamp01(armorKeep);
            // All In with 10 Fizz removes 10 * FizzArmorPerStack * 0.5 armor. Can Collector
            // removes all of it.
            if (armorKeep < 1f)
                args.armorAdd -= sender.GetBuffCount(Buffs.fizz) * StaticValues.FizzArmorPerStack(sender.level) * (1f - armorKeep);

            // All In gives +2.5% damage per Fizz stack; 10 stacks add 0.25. Hit and Run always
            // costs 15% damage.
            PerkKind perk = AltPassive.PerkOf(sender);
            switch (perk)
            {
                case PerkKind.AllIn: args.damageMultAdd += sender.GetBuffCount(Buffs.fizz) * 0.025f; break;
                case PerkKind.HitAndRun: args.damageMultAdd += -0.15f; break;
            }
            // Swagger adds 30% move speed and takes 0.5 off the utility cooldown multiplier.
            if (sender.HasBuff(Buffs.swagger))
            {
                args.moveSpeedMultAdd += 0.3f;
                args.utilityCooldownMultAdd -= 0.5f;
            }
            PassiveKind passive = AltPassive.Of(sender);
            if (passive == PassiveKind.Hurdler) args.jumpPowerMultAdd += 0.15f;
        }

        /// <summary>
        /// Hurdler gains only 75% of the Fizz; 2 Fizz becomes 1.5.
        /// </summary>
        public static float FizzGainScale(CharacterBody body)
        {
            return AltPassive.Of(body) == PassiveKind.Hurdler ? 0.75f : 1f;
        }

        /// <summary>
        /// The result is false for a null or destroyed body, and for any body without a
        /// FizzTracker.
        /// </summary>
        public static bool IsPepsiman(CharacterBody body)
        {
            FizzTracker unused;
            return body && body.TryGetComponent(out unused);
        }

        public static float FizzLossScale(CharacterBody body)
        {
            // All In loses Fizz 50% faster.
            return AltPassive.PerkOf(body) == PerkKind.AllIn ? 1.5f : 1f;
        }

        // Hit and Run gets less barrier
        public static float BarrierScale(CharacterBody body)
        {
            return AltPassive.PerkOf(body) == PerkKind.HitAndRun ? 0.6f : 1f;
        }

        /// <summary>
        /// With Hit and Run, each strike gives the attacker 1.5 s of swagger.
        /// </summary>
        public static void OnStrike(CharacterBody attacker)
        {
            if (AltPassive.PerkOf(attacker) == PerkKind.HitAndRun) attacker.AddTimedBuff(Buffs.swagger, 1.5f);
        }

        // Own hits are judged off the inflictor's name: a tossed can (+0.5 Fizz), a lobbed can (+1 Fizz),
        // the counter can and the machine raise their events.
        public static void OnDamage(DamageReport report)
        {
            CharacterBody attacker = report.attackerBody;
            CharacterBody victim = report.victimBody;
            // The inflictor is null when damageInfo is missing, and the whole Pepsiman branch is
            // skipped then.
            GameObject inflictor = report.damageInfo != null ? report.damageInfo.inflictor : null;
            if (IsPepsiman(attacker) && inflictor)
            {
                // StartsWith matches instantiated copies too, whose names carry a suffix such as
                // "(Clone)". The checks run in order and the first match wins.
                string inflictorName = inflictor.name;
                FizzTracker fizz = attacker.GetComponent<FizzTracker>();
                if (inflictorName.StartsWith(AltProjectiles.CanTossName))
                {
                    if (fizz) fizz.Add(0.5f);
                }
                else if (inflictorName.StartsWith(AltProjectiles.LobName))
                {
                    if (fizz) fizz.Add(1f);
                }
                else if (inflictorName.StartsWith(CanProjectile.PrefabName))
                {
                    AltEvents.RaiseCounterCanHit(attacker);
                }
                else if (inflictorName.StartsWith("PepsiMachineProp"))
                {
                    AltEvents.RaiseMachineHit(attacker, inflictor.GetInstanceID());
                }
            }

            // The armored event fires for any Pepsiman victim holding the buff, whoever the
            // attacker is.
            if (victim.HasBuff(Buffs.armored) && IsPepsiman(victim)) AltEvents.RaiseArmoredHit(victim);
        }

        // While dodging, a hit from anyone else gives 2 Fizz and counts as a dodge.
        // Sticky Soda makes its target take more damage.
        private static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // This runs only on the server, only for positive damage, and only while dodging.
            // Self-inflicted hits do not count.
            if (NetworkServer.active && self && self.body && damageInfo != null && damageInfo.damage > 0f
                && self.body.HasBuff(Buffs.dodging) && damageInfo.attacker != self.gameObject)
            {
                FizzTracker fizz = self.body.GetComponent<FizzTracker>();
                if (fizz) fizz.Add(2f);
                AltEvents.RaiseDodged(self.body);
            }
            if (damageInfo != null && self && self.body && self.body.HasBuff(Buffs.stickySoda))
            {
                // The multiplier is applied before orig runs, so the larger value is the damage
                // the target takes.
                damageInfo.damage *= 1f + ScepterValues.sodaDamageTaken;
            }
            // The dodge branch adds Fizz and raises an event but does not cancel the hit; orig
            // still runs with the damage.
            orig(self, damageInfo);
        }

        // Can Collector: a kill has a 20% chance to drop a health can for the killer.
        private static void OnDeath(DamageReport report)
        {
            // The drop is server-only and needs both an attacker body and a victim body.
            if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody) return;
            CharacterBody attacker = report.attackerBody;
            if (!IsPepsiman(attacker) || AltPassive.Of(attacker) != PassiveKind.CanCollector) return;
            // Random.value lies in 0 to 1, so returning above 0.2 leaves about a 20% drop chance.
            if (UnityEngine.Random.value > 0.2f || !Prefabs.healthCanPrefab) return;
            GameObject pickup = UnityEngine.Object.Instantiate(Prefabs.healthCanPrefab,
                report.victimBody.corePosition + Vector3.up * 0.8f, Quaternion.identity);
            // The owner is set before NetworkServer.Spawn, so the spawned object already has it.
            pickup.GetComponent<PepsiPickup>().owner = attacker;
            NetworkServer.Spawn(pickup);
        }
    }
}
