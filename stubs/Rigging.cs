// Stand-in for the engine's animation-rigging package (namespace UnityEngine.Animations.Rigging):
// the IK rig and two-bone constraints hold their weights; no IK is solved here.
namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; }
    }

    public struct TwoBoneIKConstraintData
    {
        public float targetRotationWeight { get; set; }
    }

    public class TwoBoneIKConstraint : MonoBehaviour
    {
        private TwoBoneIKConstraintData _data;

        public float weight { get; set; }

        public ref TwoBoneIKConstraintData data => ref _data;
    }
}
