/*
 * Drives a "Muscle" blend shape on every skinned mesh under the model from the owning body's fizz
 * stack count. Each frame the weight eases toward stacks / maxFizz scaled to 0–100.
 */
using RoR2;
using PepsimanMod.Modules;
using UnityEngine;

namespace PepsimanMod.Components
{
    /// <summary>The model grows more buff as stacks rise.</summary>
    public class FizzMuscle : MonoBehaviour
    {
        private SkinnedMeshRenderer[] smrs;
        private int[] shapeIndex;
        private CharacterBody body;
        private float weight;
        private CharacterModel characterModel;

        private void Start()
        {
            smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            shapeIndex = new int[smrs.Length];
            for (int i = 0; i < smrs.Length; i++)
            {
                // -1 marks meshes without a Muscle shape, and LateUpdate skips them.
                shapeIndex[i] = smrs[i] && smrs[i].sharedMesh ? smrs[i].sharedMesh.GetBlendShapeIndex("Muscle") : -1;
            }
            characterModel = GetComponentInParent<CharacterModel>();
        }

        private void LateUpdate()
        {
            if (smrs == null) return;
            // The body is looked up from the CharacterModel every frame until one is found.
            if (!body && characterModel) body = characterModel.body;
            float target = body ? 100f * body.GetBuffCount(Buffs.fizz) / StaticValues.maxFizz : 0f;
            // At 300 per second, a full 0-to-100 change takes about a third of a second.
            weight = Mathf.MoveTowards(weight, target, 300f * Time.deltaTime);
            for (int i = 0; i < smrs.Length; i++)
            {
                if (smrs[i] && shapeIndex[i] >= 0) smrs[i].SetBlendShapeWeight(shapeIndex[i], weight);
            }
        }
    }
}
