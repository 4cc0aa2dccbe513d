// Stand-in for the game's supply-drop states (EntityStates.Captain.Weapon.SetupSupplyDrop and
// EntityStates.CaptainSupplyDrop.HitGroundState): the placement test on the world and the prefabs the game loads for them.
using RoR2;
using UnityEngine;

namespace EntityStates.Captain.Weapon
{
    public class SetupSupplyDrop : BaseState
    {
        public static GameObject blueprintPrefab;
        public static GameObject crosshairOverridePrefab;
        public static float maxPlacementDistance = 100f;
        public static float normalYThreshold = 0.7f;

        public struct PlacementInfo
        {
            public bool ok;
            public Vector3 position;
            public Quaternion rotation;
        }

        // A spot is valid where the aim ray meets the world on a surface flat enough to stand on.
        public static PlacementInfo GetPlacementInfo(Ray aimRay, GameObject gameObject)
        {
            PlacementInfo info = default;
            info.rotation = Quaternion.identity;
            if (Physics.Raycast(aimRay, out RaycastHit hit, maxPlacementDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > normalYThreshold)
            {
                Vector3 facing = -aimRay.direction;
                facing = Vector3.Cross(Vector3.Cross(hit.normal, facing), hit.normal);
                info.ok = true;
                info.position = hit.point;
                info.rotation = facing.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(facing, hit.normal) : Quaternion.identity;
            }
            return info;
        }
    }
}

namespace EntityStates.CaptainSupplyDrop
{
    public class HitGroundState : BaseState
    {
        public static GameObject effectPrefab;
    }
}
