/*
 * Registers Pepsiman as a survivor. Register fills a SurvivorDef from Prefabs.bodyPrefab and
 * Prefabs.displayPrefab, adds it to Prefabs.survivorDefinitions, and makes the body's "Body" state
 * machine start in PepsimanMain. Both prefabs must already be built before Register runs, or the
 * def holds nulls and the state machine loop throws.
 */
using EntityStates;
using PepsimanMod.States;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules
{
    public static class Survivors
    {
        public static void Register()
        {
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.bodyPrefab = Prefabs.bodyPrefab;
            survivor.displayPrefab = Prefabs.displayPrefab;
            survivor.primaryColor = StaticValues.pepsiBlue;
            survivor.cachedName = "Pepsiman";
            survivor.displayNameToken = "PEPSIMAN_NAME";
            survivor.descriptionToken = "PEPSIMAN_DESCRIPTION";
            survivor.outroFlavorToken = "PEPSIMAN_OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = "PEPSIMAN_OUTRO_FAILURE";
            // Sort position in the character select list, relative to the other survivors.
            survivor.desiredSortPosition = 100f;
            survivor.name = "Pepsiman";

            Prefabs.survivorDefinitions.Add(survivor);

            // Every EntityStateMachine named "Body" is changed; if none exists, the body keeps its
            // previous main state.
            foreach (var machine in Prefabs.bodyPrefab.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == "Body")
                    machine.mainStateType = new SerializableEntityStateType(typeof(PepsimanMain));
            }
        }
    }
}
