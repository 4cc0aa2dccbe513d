using System;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using RoR2;
using PepsimanMod.Components;
using PepsimanMod.States.Alt;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Stat, damage and death hooks for the alt kit. Pepsiman is any body carrying a FizzTracker.
    /// </summary>
    public static class AltHooks
    {
        public static void Init()
        {
            // Call once; each call adds another handler, doubling every effect.
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        /// <summary>
        /// Sticky Soda slows any body that has it. Everything after the IsPepsiman check applies
        /// only to Pepsiman.
        /// </summary>
        public static void Stats(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender && sender.HasBuff(Buffs.stickySoda)) args.moveSpeedReductionMultAdd += ScepterValues.sodaSlow;
            if (!IsPepsiman(sender)) return;
            if (sender.HasBuff(Buffs.drinking)) args.armorAdd -= 30f;
            // Overdrive and Pepsi Rush add together when both are active.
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

            // How much of the Fizz armor is kept: none with Can Collector, half with Calculated.
            float armorKeep = AltPassive.Of(sender) == PassiveKind.CanCollector ? 0f : (AltPassive.PerkOf(sender) == PerkKind.Calculated ? 0.5f : 1f);
            armorKeep = Mathf.Clamp01(armorKeep);
            // Calculated with 10 Fizz removes 10 * FizzArmorPerStack * 0.5 armor. Can Collector
            // removes all of it.
            if (armorKeep < 1f)
                args.armorAdd -= sender.GetBuffCount(Buffs.fizz) * StaticValues.FizzArmorPerStack(sender.level) * (1f - armorKeep);

            PerkKind perk = AltPassive.PerkOf(sender);
            switch (perk)
            {
                // Each Fizz stack adds 2.5% damage, so 10 stacks give +25%.
                case PerkKind.AllIn: args.damageMultAdd += sender.GetBuffCount(Buffs.fizz) * 0.025f; break;
                case PerkKind.HitAndRun: args.damageMultAdd += -0.15f; break;
            }
            if (sender.HasBuff(Buffs.swagger))
            {
                args.moveSpeedMultAdd += 0.3f;
                // Halves the utility cooldown multiplier while Swagger lasts.
                args.utilityCooldownMultAdd -= 0.5f;
            }
            PassiveKind passive = AltPassive.Of(sender);
            if (passive == PassiveKind.Hurdler) args.jumpPowerMultAdd += 0.15f;
        }

        public static float FizzGainScale(CharacterBody body)
        {
            // Hurdler gains Fizz 25% slower.
            return AltPassive.Of(body) == PassiveKind.Hurdler ? 0.75f : 1f;
        }

        public static bool IsPepsiman(CharacterBody body)
        {
            FizzTracker unused;
            // A null or destroyed body counts as not Pepsiman.
            return body && body.TryGetComponent(out unused);
        }

        public static float FizzLossScale(CharacterBody body)
        {
            // Calculated loses Fizz 50% faster.
            return AltPassive.PerkOf(body) == PerkKind.Calculated ? 1.5f : 1f;
        }

        // Hit and Run gets less barrier
        public static float BarrierScale(CharacterBody body)
        {
            return AltPassive.PerkOf(body) == PerkKind.HitAndRun ? 0.6f : 1f;
        }

        public static void OnStrike(CharacterBody attacker)
        {
            // Each strike by a Hit and Run user grants 1.5 s of Swagger.
            if (AltPassive.PerkOf(attacker) == PerkKind.HitAndRun) attacker.AddTimedBuff(Buffs.swagger, 1.5f);
        }

        // Own hits are judged off the inflictor's name: a tossed can (+0.5 Fizz), a lobbed can (+1 Fizz),
        // the counter can and the machine raise their events.
        public static void OnDamage(DamageReport report)
        {
            CharacterBody attacker = report.attackerBody;
            CharacterBody victim = report.victimBody;
            GameObject inflictor = report.damageInfo != null ? report.damageInfo.inflictor : null;
            // Names are matched by prefix because Unity appends "(Clone)" to spawned instances.
            // Only the first matching branch runs.
            if (IsPepsiman(attacker) && inflictor)
            {
                string n = inflictor.name;
                FizzTracker fizz = attacker.GetComponent<FizzTracker>();
                if (n.StartsWith(AltProjectiles.CanTossName))
                {
                    if (fizz) fizz.Add(0.5f);
                }
                else if (n.StartsWith("PepsimanLobCan"))
                {
                    if (fizz) fizz.Add(1f);
                }
                else if (n.StartsWith("PepsimanCanProjectile"))
                {
                    AltEvents.RaiseCounterCanHit(attacker);
                }
                else if (n.StartsWith("PepsiMachineProp"))
                {
                    // The instance ID lets listeners tell separate machines apart.
                    AltEvents.RaiseMachineHit(attacker, inflictor.GetInstanceID());
                }
            }

            if (victim.HasBuff(Buffs.armored) && IsPepsiman(victim)) AltEvents.RaiseArmoredHit(victim);
        }

        // While dodging, a hit from anyone else gives 2 Fizz and counts as a dodge.
        // Sticky Soda makes its target take more damage.
        private static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Server only, for positive damage from anyone but the target itself. This runs before
            // orig, so a hit that invincibility blocks still grants Fizz. Each hit counts
            // separately.
            if (NetworkServer.active && self && self.body && damageInfo != null && damageInfo.damage > 0f
                && self.body.HasBuff(Buffs.dodging) && damageInfo.attacker != self.gameObject)
            {
                FizzTracker fizz = self.body.GetComponent<FizzTracker>();
                if (fizz) fizz.Add(2f);
                AltEvents.RaiseDodged(self.body);
            }
            if (damageInfo != null && self && self.body && self.body.HasBuff(Buffs.stickySoda))
            {
                // Raised before orig so the game's own armor and damage handling works on the
                // larger number. A value of 0.2 would make it 1.2x.
                damageInfo.damage *= 1f + ScepterValues.sodaDamageTaken;
            }
            orig(self, damageInfo);
        }

        // Can Collector: a kill has a 20% chance to drop a health can for the killer.
        private static void OnDeath(DamageReport report)
        {
            // Drops are spawned on the server only.
            if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody) return;
            CharacterBody attacker = report.attackerBody;
            if (!IsPepsiman(attacker) || AltPassive.Of(attacker) != PassiveKind.CanCollector) return;
            // Random.value is in [0, 1], so about one kill in five passes.
            if (UnityEngine.Random.value > 0.2f || !Prefabs.healthCanPrefab) return;
            GameObject pickup = UnityEngine.Object.Instantiate(Prefabs.healthCanPrefab,
                report.victimBody.corePosition + Vector3.up * 0.8f, Quaternion.identity);
            // The owner is set before Spawn so the spawned pickup already has it.
            pickup.GetComponent<PepsiPickup>().owner = attacker;
            NetworkServer.Spawn(pickup);
        }
    }

    // Alt-loadout prefabs: the barricade of three Pepsi machines and the Pepsi Truck.
    public static class AltPrefabs
    {
        public static GameObject barricade;
        public static GameObject truck;

        public static void Init()
        {
            barricade = BuildBarricade();
            truck = BuildTruck();
        }

        private static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 scale, Color color, PrimitiveType type = PrimitiveType.Cube)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            // The child colliders are removed; only the root BoxCollider blocks.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = Art.MakeMaterial(color);
            return go;
        }

        private static GameObject BuildBarricade()
        {
            GameObject root = new GameObject("PepsiBarricade");
            root.AddComponent<NetworkIdentity>();
            Transform visual = new GameObject("Visual").transform;
            visual.SetParent(root.transform, false);

            // the machine model from the bundle, three side by side; without it, boxes stand in
            GameObject machine = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachineModel") : null;
            // The model is laid out 1.3 apart, the boxes 1.7 apart. The collider spans spacing *
            // 3: 3.9 with the model, 5.1 with the boxes.
            float spacing = 1.3f;
            float scale = 1.3f;
            if (machine)
            {
                Material mat = Art.MakeTexturedMaterial(
                    ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineAlbedo"),
                    ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineNormal"), Art.Shine.Default);
                for (int x = -1; x <= 1; x++)
                {
                    GameObject m = UnityEngine.Object.Instantiate(machine, visual);
                    m.name = "Machine" + x;
                    m.transform.localPosition = new Vector3(x * spacing, 0f, 0f);
                    m.transform.localRotation = Quaternion.identity;
                    m.transform.localScale = Vector3.one * scale;
                    foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;
                }
            }
            else
            {
                // just boxes, three side by side: wide, chunky, vending machine shaped
                for (int x = -1; x <= 1; x++)
                {
                    Box(visual, "Body" + x, new Vector3(x * 1.7f, 1.2f, 0f), new Vector3(1.55f, 2.4f, 0.95f), StaticValues.pepsiBlue);
                    Box(visual, "Stripe" + x, new Vector3(x * 1.7f, 1.55f, 0.03f), new Vector3(1.6f, 0.45f, 0.98f), StaticValues.pepsiRed);
                    Box(visual, "Window" + x, new Vector3(x * 1.7f, 1f, 0.5f), new Vector3(1f, 0.9f, 0.05f), Color.white);
                }
                // Set after the loop, which uses the literal 1.7; this value only sizes the
                // collider.
                spacing = 1.7f;
            }

            BoxCollider col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1.2f, 0f);
            col.size = new Vector3(spacing * 3f, 2.4f, 1.1f);
            root.AddComponent<BarricadeAura>();
            root.AddComponent<DestroyOnTimer>().duration = 7f;
            // On the world layer it blocks movement and is hit by world-mask raycasts like the
            // truck's ground check.
            root.layer = LayerIndex.world.intVal;

            // The clone is registered for networking, and the temporary root is destroyed.
            GameObject prefab = PrefabAPI.InstantiateClone(root, "PepsiBarricade", true);
            UnityEngine.Object.Destroy(root);
            return prefab;
        }

        private static GameObject BuildTruck()
        {
            GameObject root = new GameObject("PepsiTruckProp");
            root.AddComponent<NetworkIdentity>();
            Transform visual = new GameObject("Visual").transform;
            visual.SetParent(root.transform, false);

            // boxy delivery truck: long trailer + cab, wheels stuck on, front windshield
            Box(visual, "Trailer", new Vector3(0f, 1.9f, -2.2f), new Vector3(2.8f, 2.8f, 5.2f), StaticValues.pepsiBlue);
            Box(visual, "Stripe", new Vector3(0f, 1.9f, -2.2f), new Vector3(2.85f, 0.7f, 5.25f), StaticValues.pepsiRed);
            Box(visual, "Cab", new Vector3(0f, 1.5f, 1.2f), new Vector3(2.6f, 2f, 1.9f), Color.white);
            Box(visual, "Glass", new Vector3(0f, 1.9f, 2.17f), new Vector3(2.2f, 0.9f, 0.05f), new Color(0.2f, 0.3f, 0.4f));
            foreach (float z in new float[] { 1.4f, -1.2f, -3.4f })
            {
                foreach (float x in new float[] { -1.45f, 1.45f })
                {
                    GameObject wheel = Box(visual, "Wheel", new Vector3(x, 0.55f, z), new Vector3(0.5f, 0.55f, 1.1f), Color.black, PrimitiveType.Cylinder);
                    // cylinders are vertical by default, wheels go sideways, spin the axle along X
                    wheel.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                }
            }

            root.AddComponent<PepsiTruck>();
            // The truck removes itself after 2.2 s.
            root.AddComponent<DestroyOnTimer>().duration = 2.2f;

            GameObject prefab = PrefabAPI.InstantiateClone(root, "PepsiTruckProp", true);
            UnityEngine.Object.Destroy(root);
            return prefab;
        }
    }
}
