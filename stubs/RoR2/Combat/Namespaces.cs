// Stand-in for the game's AI and navigation namespaces (RoR2.CharacterAI, RoR2.Navigation) and the orbs
// namespace: the AI driver as a plain component (no AI: bodies stand still), the node graph type only.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;
        public bool fullVision;
        public bool neverRetaliateFriendlies;
        void Awake() { master = GetComponent<CharacterMaster>(); }
    }
}

namespace RoR2.Navigation
{
    public enum GraphType { Ground, Air, Rail }
    public class NodeGraph : ScriptableObject { }
}

namespace RoR2.Orbs
{
    public class OrbManager : MonoBehaviour { }
}
