/*
 * Builds the upgraded specials' prefabs, reports whether a body holds an upgrade, and can switch
 * one on directly. BuildPrefabs clones the already built machine and barricade prefabs, so it must
 * run after Prefabs.Init and whatever fills AltPrefabs.barricade. It also reads several
 * ScepterValues fields, so ScepterValues.Bind must run first for config values to reach the
 * clones. The two four-slot arrays pair each base special with its upgrade by index. Those pairs
 * are handed to the Ancient Scepter mod through reflection, or applied by ToggleForced as a skill
 * override whose state lives in forcedSlot and forcedDef.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PepsimanMod.Components;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace PepsimanMod.Modules {
	// Upgraded specials: the prefabs they use, the registration with the
	// Ancient Scepter mod and a forced toggle for testing without it.
	public static class Scepter {
		/// <summary>
		/// The BepInEx plugin GUID that RegisterWithScepterMod looks up in Chainloader.PluginInfos.
		/// </summary>
		public const string ScepterGuid = "com.DestroyedClone.AncientScepter";

		/// <summary>
		/// Stays null when Prefabs.machinePrefab was not built; likewise fortifiedBarricade when
		/// AltPrefabs.barricade is missing.
		/// </summary>
		public static GameObject bigMachine;
		public static GameObject fortifiedBarricade;

		/// <summary>
		/// The slot and skill of the override ToggleForced applied. Both are set together and
		/// cleared together, so Forced can test forcedDef alone.
		/// </summary>
		private static GenericSkill forcedSlot;
		private static SkillDef forcedDef;

		public static bool Forced {
			get { return forcedDef != null; }
		}

		/// <summary>
		/// True only when the body's special slot currently holds the upgrade for this kind. A null
		/// body, a missing locator or special slot, or an unset upgrade all give false. The kind's
		/// integer value indexes the four-slot array, so it must lie in 0..3.
		/// </summary>
		public static bool Upgraded(CharacterBody body, ScepterKind kind) {
			SkillLocator locator = body ? body.skillLocator : null;
			SkillDef upgraded = upgradedDefs[(int)kind];
			return locator && locator.special && upgraded && locator.special.skillDef == upgraded;
		}

		public static void BuildPrefabs() {
			if (Prefabs.machinePrefab) {
				// A separate networked prefab; only its drop component's sizeScale differs from
				// the normal machine.
				bigMachine = PrefabAPI.InstantiateClone(Prefabs.machinePrefab, "PepsiMachineProp.Apocalypse", true);
				PepsiMachineDrop drop = bigMachine.GetComponent<PepsiMachineDrop>();
				if (drop) {
					drop.sizeScale = ScepterValues.secondSizeScale;
				}
			}
			if (AltPrefabs.barricade) {
				fortifiedBarricade = PrefabAPI.InstantiateClone(AltPrefabs.barricade, "PepsiBarricade.Fortified", true);
				BarricadeAura aura = fortifiedBarricade.GetComponent<BarricadeAura>();
				if (aura) {
					aura.fortified = true;
				}
				DestroyOnTimer expiry = fortifiedBarricade.GetComponent<DestroyOnTimer>();
				if (expiry) {
					expiry.duration = ScepterValues.dispenserLifetime;
				}
				// Sets the visual's scale outright rather than multiplying it: with the default
				// 1.3 it becomes (1.3, 1.3, 1), whatever it was before.
				Transform visual = fortifiedBarricade.transform.Find("Visual");
				if (visual) {
					visual.localScale = new Vector3(ScepterValues.dispenserWidthScale, ScepterValues.dispenserWidthScale, 1f);
				}
				BoxCollider collider = fortifiedBarricade.GetComponent<BoxCollider>();
				if (collider) {
					// Only the width grows. A collider 2 wide becomes 2.6 with the default scale,
					// and height and depth are unchanged.
					collider.size = new Vector3(collider.size.x * ScepterValues.dispenserWidthScale, collider.size.y, collider.size.z);
				}
			}
		}

		// Registered through reflection so the mod does not need the Scepter mod
		// to be installed.
		public static void RegisterWithScepterMod() {
			// Also bails out when the plugin entry exists but its instance was never created.
			if (!Chainloader.PluginInfos.TryGetValue(ScepterGuid, out PluginInfo plugin) || plugin.Instance == null) {
				PepsimanPlugin.Log.LogInfo("[Pepsiman] Ancient Scepter mod not installed: the specials' upgrades are only available through the pepsiman_scepter dev command");
				return;
			}
			try {
				Type itemType = plugin.Instance.GetType().Assembly.GetType("AncientScepter.AncientScepterItem");
				object item = null;
				// Walks up the base types until one exposes a public static "instance" property
				// that returns non-null.
				for (Type type = itemType; type != null && item == null; type = type.BaseType) {
					item = type.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null);
				}
				// Needs this exact (SkillDef, string, SkillDef) overload. It is invoked with the
				// upgrade first, then the body name, then the base skill.
				MethodInfo register = itemType?.GetMethod("RegisterScepterSkill", new Type[] { typeof(SkillDef), typeof(string), typeof(SkillDef) });
				if (item == null || register == null) {
					PepsimanPlugin.Log.LogWarning("[Pepsiman] Ancient Scepter found, but its API (AncientScepterItem.RegisterScepterSkill) is not what we expect; upgrades not registered");
					return;
				}
				int registered = 0;
				// Only slots with both a base and an upgraded def are registered, so the logged
				// count can be below four.
				for (int i = 0; i < 4; i++) {
					if (baseDefs[i] && upgradedDefs[i]) {
						register.Invoke(item, new object[] { upgradedDefs[i], "PepsimanBody", baseDefs[i] });
						registered++;
					}
				}
				PepsimanPlugin.Log.LogInfo($"[Pepsiman] registered {registered} Ancient Scepter upgrades");
			} catch (Exception e) {
				PepsimanPlugin.Log.LogWarning("[Pepsiman] Ancient Scepter registration failed: " + e.Message);
			}
		}

		// Switches the body's special to its upgrade, or back when it is already forced.
		public static bool ToggleForced(CharacterBody body) {
			// Any earlier forced override is always removed first. If one existed, the call ends
			// there and returns false, which makes it a toggle.
			if (forcedSlot) {
				forcedSlot.UnsetSkillOverride(overrideSource, forcedDef, GenericSkill.SkillOverridePriority.Replacement);
			}
			bool wasForced = forcedDef != null;
			forcedSlot = null;
			forcedDef = null;
			if (wasForced || !body || !body.skillLocator || !body.skillLocator.special) {
				return false;
			}
			GenericSkill special = body.skillLocator.special;
			// The upgrade is found by matching the special's current skill against baseDefs. A
			// special that already holds an upgrade, or any other skill, matches nothing and
			// returns false.
			for (int i = 0; i < 4; i++) {
				if (baseDefs[i] == special.skillDef && upgradedDefs[i]) {
					special.SetSkillOverride(overrideSource, upgradedDefs[i], GenericSkill.SkillOverridePriority.Replacement);
					forcedSlot = special;
					forcedDef = upgradedDefs[i];
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Indexed by ScepterKind, so slot i of upgradedDefs is the upgrade of slot i of baseDefs.
		/// </summary>
		public static readonly SkillDef[] baseDefs = new SkillDef[4];
		public static readonly SkillDef[] upgradedDefs = new SkillDef[4];
		/// <summary>
		/// Private token passed to both SetSkillOverride and UnsetSkillOverride, so the unset
		/// removes only this class's override.
		/// </summary>
		private static readonly object overrideSource = new object();
	}

	// The tuning table of the upgraded specials, bound to the config.
	public static class ScepterValues {
		/// <summary>
		/// Each field's current value becomes the config default, and whatever the config holds
		/// replaces it.
		/// </summary>
		public static void Bind(ConfigFile c) {
			machineCooldown = F(c, "Apocalypse.Cooldown", machineCooldown, "Vending Apocalypse cooldown (seconds).");
			secondDamageScale = F(c, "Apocalypse.SecondDamageScale", secondDamageScale, "Damage of the second machine relative to the first.");
			secondSizeScale = F(c, "Apocalypse.SecondSizeScale", secondSizeScale, "Size (blast radius) of the second machine relative to the first.");
			secondDelay = F(c, "Apocalypse.SecondDelay", secondDelay, "Seconds after the first machine lands before the second is dropped.");
			// Rounded, then clamped to 1..8: a configured 2.6 becomes 3, and 12 becomes 8.
			cansPerPair = Mathf.Clamp(Mathf.RoundToInt(F(c, "Apocalypse.CansPerPair", cansPerPair, "Cans per can pair (base skill: 2).")), 1, 8);
			canExplosionDamage = F(c, "Apocalypse.CanExplosionDamage", canExplosionDamage, "Damage coefficient (of your damage) of a can that expires uncollected.");
			canExplosionRadius = F(c, "Apocalypse.CanExplosionRadius", canExplosionRadius, "Radius of that explosion.");
			championFizzBurst = F(c, "Apocalypse.ChampionFizzBurst", championFizzBurst, "Fizz every Pepsiman gains when a machine hits a champion or boss.");

			dispenserCooldown = F(c, "Dispenser.Cooldown", dispenserCooldown, "Fortified Dispenser cooldown.");
			dispenserLifetime = F(c, "Dispenser.Lifetime", dispenserLifetime, "Seconds it stands.");
			dispenserHealPerSecond = F(c, "Dispenser.HealPerSecond", dispenserHealPerSecond, "Max health fraction healed per second to allies nearby.");
			dispenserBarrierPerSecond = F(c, "Dispenser.BarrierPerSecond", dispenserBarrierPerSecond, "Max health fraction of barrier per second to allies nearby.");
			dispenserFireInterval = F(c, "Dispenser.FireInterval", dispenserFireInterval, "Seconds between cans it fires at enemies.");
			dispenserCanDamage = F(c, "Dispenser.CanDamage", dispenserCanDamage, "Damage coefficient of each can it fires.");
			dispenserRange = F(c, "Dispenser.Range", dispenserRange, "Metres it will shoot.");

			overdriveCooldown = F(c, "Overdrive.Cooldown", overdriveCooldown, "Pepsi Overdrive cooldown.");
			overdriveBase = F(c, "Overdrive.BaseSeconds", overdriveBase, "Duration with no Fizz.");
			overdrivePerFizz = F(c, "Overdrive.SecondsPerFizz", overdrivePerFizz, "Extra seconds per Fizz stack (Fizz is drained slowly, not consumed).");
			overdriveDamage = F(c, "Overdrive.Damage", overdriveDamage, "Damage bonus (0.65 = +65%).");
			overdriveAttackSpeed = F(c, "Overdrive.AttackSpeed", overdriveAttackSpeed, "Attack speed bonus.");
			// Floored at 0.1 seconds, so a zero or negative interval cannot be set.
			overdriveDrainInterval = Mathf.Max(0.1f, F(c, "Overdrive.DrainInterval", overdriveDrainInterval, "Seconds per Fizz stack drained while it lasts."));
			overdriveEndInvulnerable = F(c, "Overdrive.EndInvulnerableSeconds", overdriveEndInvulnerable, "Invulnerability when it ends.");

			convoyCooldown = F(c, "Convoy.Cooldown", convoyCooldown, "Pepsi Convoy cooldown.");
			// Rounded, then clamped to 1..5 trucks.
			convoyTrucks = Mathf.Clamp(Mathf.RoundToInt(F(c, "Convoy.Trucks", convoyTrucks, "Number of trucks.")), 1, 5);
			convoySpreadDegrees = F(c, "Convoy.SpreadDegrees", convoySpreadDegrees, "Angle between neighbouring trucks.");
			convoyDamagePerFizz = F(c, "Convoy.DamagePerFizz", convoyDamagePerFizz, "Damage coefficient added per Fizz stack (base skill: 0.30).");
			convoyTruckDamageScale = F(c, "Convoy.PerTruckDamageScale", convoyTruckDamageScale, "Each truck's damage relative to a single truck.");
			convoyForceScale = F(c, "Convoy.LaunchScale", convoyForceScale, "Launch force relative to the single truck.");
			sodaSeconds = F(c, "Convoy.SodaSeconds", sodaSeconds, "Seconds the sticky-soda debuff lasts.");
			sodaDamageTaken = F(c, "Convoy.SodaDamageTaken", sodaDamageTaken, "Extra damage taken by enemies covered in soda (0.2 = +20%).");
			sodaSlow = F(c, "Convoy.SodaSlow", sodaSlow, "Movement slow of enemies covered in soda.");
		}

		// One place for the table: change a value here and it lands in the right config group.
		private static float F(ConfigFile c, string key, float value, string description) {
			// Every key goes in the "Scepter" section. The entry's value is read once here, so
			// later config changes do not reach the fields.
			return c.Bind("Scepter", key, value, description).Value;
		}

		// Vending Apocalypse: two machines, the second 35% stronger and larger.
		public static float machineCooldown = 14f;
		public static float secondDamageScale = 1.35f;
		public static float secondSizeScale = 1.35f;
		public static float secondDelay = 0.15f;
		public static int cansPerPair = 4;
		public static float canExplosionDamage = 1.2f;
		public static float canExplosionRadius = 4.5f;
		public static float championFizzBurst = 6f;

		// Fortified Dispenser: the standard barricade, 30% wider.
		public static float dispenserCooldown = 16f;
		public static float dispenserLifetime = 11f;
		public static float dispenserHealPerSecond = 0.05f;
		public static float dispenserBarrierPerSecond = 0.02f;
		public static float dispenserFireInterval = 0.8f;
		public static float dispenserCanDamage = 1.2f;
		public static float dispenserRange = 24f;
		/// <summary>
		/// dispenserWidthScale and dispenserBlockScale are not bound in Bind, so they always keep
		/// these values.
		/// </summary>
		public static float dispenserWidthScale = 1.3f;
		public static float dispenserBlockScale = 1.5f;

		// Pepsi Overdrive.
		public static float overdriveCooldown = 24f;
		public static float overdriveBase = 4f;
		public static float overdrivePerFizz = 0.5f;
		public static float overdriveDamage = 0.65f;
		public static float overdriveAttackSpeed = 0.65f;
		public static float overdriveDrainInterval = 0.6f;
		public static float overdriveEndInvulnerable = 1f;

		// Pepsi Convoy: three spread trucks, 0.45 damage per stack, soda per impact.
		public static float convoyCooldown = 26f;
		public static int convoyTrucks = 3;
		public static float convoySpreadDegrees = 18f;
		public static float convoyDamagePerFizz = 0.45f;
		public static float convoyTruckDamageScale = 0.65f;
		public static float convoyForceScale = 1.5f;
		public static float sodaSeconds = 4f;
		public static float sodaDamageTaken = 0.2f;
		public static float sodaSlow = 0.25f;
	}
}
