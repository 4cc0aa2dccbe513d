/*
 * Implements the alt kit's gameplay hooks for Pepsiman bodies. Init wraps
 * HealthComponent.TakeDamage and subscribes a global death handler. Stats turns buffs and the
 * chosen passive into stat-hook changes, and OnDamage sorts hits by the inflictor's name prefix
 * into Fizz gains or AltEvents notifications. The shared state is the body's buffs and its
 * FizzTracker component, which several handlers add Fizz to.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    // Alt (Williams) gameplay hooks.
    public static class AltHooks
    {
        /// <summary>
        /// Each call adds the handlers again, so calling this twice would run every hook twice per
        /// event.
        /// </summary>
        public static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        /// <summary>
        /// Bodies that are not Pepsiman return at once. The buff bonuses stack: a body both
        /// drinking and rushing gets 80 − 30 = +50 armor.
        /// </summary>
        public static void Stats(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!Sfx.IsPepsiman(sender)) return;

            if (sender.HasBuff(Buffs.drinking))
            {
                args.armorAdd -= 30f;
            }
            if (sender.HasBuff(Buffs.pepsiRush))
            {
                args.damageMultAdd += 0.4f;
                args.attackSpeedMultAdd += 0.4f;
                args.moveSpeedMultAdd += 0.3f;
                args.armorAdd += 80f;
            }
            switch (Components.AltPassive.Of(sender))
            {
                case Components.PassiveKind.CanCollector:
                    // Collector loses 1.5 armor per Fizz stack, so 10 stacks cost 15 armor.
                    args.armorAdd -= sender.GetBuffCount(Buffs.fizz) * 1.5f * 1f;
                    break;
                case Components.PassiveKind.Hurdler:
                    args.jumpPowerMultAdd += 0.15f;
                    break;
            }
        }

        /// <summary>Hurdler builds Fizz from hits taken at a quarter discount.</summary>
        public static float FizzGainScale(CharacterBody body)
        {
            // Worked example: a 2 Fizz gain scaled by this becomes 1.5 for Hurdler and stays 2 for
            // any other passive.
            return Components.AltPassive.Of(body) == Components.PassiveKind.Hurdler ? 0.75f : 1f;
        }

        public static void OnDamage(DamageReport report)
        {
            var body = report.attackerBody;
            var victim = report.victimBody;
            var inflictor = report.damageInfo?.inflictor;

            // The attacker branch needs a live Pepsiman attacker and a non-null inflictor.
            // StartsWith lets instance names that carry a suffix after the prefab name still
            // match.
            if (body && Sfx.IsPepsiman(body) && inflictor)
            {
                string inflictorName = inflictor.name;
                var fizz = body.GetComponent<Components.FizzTracker>();
                // Can Toss hits give half a Fizz and Lob hits give a full one. A missing
                // FizzTracker just skips the gain.
                if (inflictorName.StartsWith("PepsimanCanToss"))
                {
                    if (fizz) fizz.Add(0.5f);
                }
                else if (inflictorName.StartsWith("PepsimanLobCan"))
                {
                    if (fizz) fizz.Add(1f);
                }
                else if (inflictorName.StartsWith("PepsimanCanProjectile"))
                {
                    Components.AltEvents.RaiseCounterCanHit(body);
                }
                else if (inflictorName.StartsWith("PepsiMachineProp"))
                {
                    // The machine's instance ID is passed along with the attacker.
                    Components.AltEvents.RaiseMachineHit(body, inflictor.GetInstanceID());
                }
            }

            // Armored: report hits taken while the Pepsiman is armored
            if (Sfx.IsPepsiman(victim) && victim.HasBuff(Buffs.armored))
                Components.AltEvents.RaiseArmoredHit(victim);
        }

        /// <summary>Getting hit while dodging banks some Fizz.</summary>
        private static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Runs only on the server, for positive damage to a body under the dodging buff that
            // it did not deal itself. The Fizz bonus and the Dodged event happen before the
            // original damage is applied.
            if (NetworkServer.active && self && self.body && damageInfo != null
                && damageInfo.damage > 0f && self.body.HasBuff(Buffs.dodging)
                && damageInfo.attacker != self.gameObject)
            {
                var fizz = self.body.GetComponent<Components.FizzTracker>();
                if (fizz) fizz.Add(2f);
                Components.AltEvents.RaiseDodged(self.body);
            }
            // Always called, so a dodged hit still deals its damage.
            orig(self, damageInfo);
        }

        private static void OnDeath(DamageReport report)
        {
            // Only server-side kills by a Pepsiman with the Collector passive can drop a can.
            if (!NetworkServer.active) return;
            if (report == null || !report.attackerBody || !report.victimBody) return;
            var body = report.attackerBody;
            if (!Sfx.IsPepsiman(body)) return;
            if (Components.AltPassive.Of(body) != Components.PassiveKind.CanCollector) return;
            // Returns when the roll is above 0.2, so roughly one kill in five drops a can.
            if (UnityEngine.Random.value > 0.2f) return;
            if (!Prefabs.healthCanPrefab) return;
            // Spawns the can 0.8 units above the victim's core position. The owner is set before
            // NetworkServer.Spawn, and the prefab is expected to carry a PepsiPickup.
            var can = UnityEngine.Object.Instantiate(Prefabs.healthCanPrefab,
                report.victimBody.corePosition + Vector3.up * 0.8f, Quaternion.identity);
            can.GetComponent<Components.PepsiPickup>().owner = body;
            NetworkServer.Spawn(can);
        }
    }
}
