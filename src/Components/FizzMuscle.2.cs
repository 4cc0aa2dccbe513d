/*
 * Drives a "Muscle" blendshape on the model's skinned meshes from the owning body's fizz stacks,
 * scaled to 0–100 across maxFizz. Start caches each mesh's blendshape index, using -1 where the
 * shape is missing. LateUpdate finds the body through the parent CharacterModel and eases the
 * weight toward the target.
 */
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Fizz 0-15 -> "Muscle" blendshape 0-100 on every skinned mesh under the model.
    public class FizzMuscle : MonoBehaviour
    {
        SkinnedMeshRenderer[] smrs;
        int[] shapeIndex;
        CharacterBody body;
        float weight;
        CharacterModel characterModel;

        void Start()
        {
            smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            shapeIndex = new int[smrs.Length];
            for (int i = 0; i < smrs.Length; i++)
                shapeIndex[i] = smrs[i] && smrs[i].sharedMesh ? smrs[i].sharedMesh.GetBlendShapeIndex("Muscle") : -1;
            characterModel = GetComponentInParent<CharacterModel>();
        }

        void LateUpdate()
        {
            if (smrs == null) return;
            if (!body && characterModel) body = characterModel.body;
            float target = body ? 100f * body.GetBuffCount(Buffs.fizz) / StaticValues.maxFizz : 0f;
            // At 300 per second, going from 0 to 100 takes about a third of a second.
            weight = Mathf.MoveTowards(weight, target, 300f * Time.deltaTime);
            for (int i = 0; i < smrs.Length; i++)
                if (smrs[i] && shapeIndex[i] >= 0) smrs[i].SetBlendShapeWeight(shapeIndex[i], weight);
        }
    }
}
