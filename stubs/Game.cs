// Stand-in for the game's own classes (the game's assembly, no namespace, and Zorro.Core): the
// scouts, their body parts and references, animation hooks, the interaction prompt and the camera.
// Only what the plug-in uses is here. The game's own rules are reduced to plain ones that work on
// the state below: a living scout that nobody carries can be carried, a passed-out one can be
// picked up through the prompt, and the animation keeps the hands' IK off unless an item is held.
// Methods that the plug-in patches are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }
}

public enum BodypartType
{
    Hip,
    Mid,
    Torso,
    Head,
    Arm_R,
    Elbow_R,
    Hand_R,
    Arm_L,
    Elbow_L,
    Hand_L
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;

    public Rigidbody Rig => GetComponent<Rigidbody>();

    public void AddForce(Vector3 force, ForceMode mode)
    {
        Rig.AddForce(force, mode);
    }
}

public class CharacterRagdoll
{
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
}

public class RigCreator : MonoBehaviour
{
}

public class CharacterCustomization
{
    public bool isCannibalizable;
}

public class Item : MonoBehaviour
{
}

public class CharacterInput
{
    public bool jumpWasPressed;
    public Vector2 movementInput;
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public float fallSeconds;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public Character carrier;
    public Item currentItem;
    public float currentRagdollControll = 1f;
    public Vector3 lookDirection;
    public Vector3 lookDirection_Flat;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();

    public bool IsLocal => this == localCharacter;

    public Vector3 Head => refs.head.transform.position;

    /// <summary>Turns the body to the flat look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation()
    {
        Vector3 look = data.lookDirection_Flat;
        if (refs.rigCreator != null && look.sqrMagnitude > 0.0001f)
        {
            refs.rigCreator.transform.rotation = Quaternion.LookRotation(look, Vector3.up);
        }
    }

    public class CharacterRefs
    {
        public PhotonView view;
        public Bodypart hip;
        public Bodypart head;
        public Animator animator;
        public Rig ikRig;
        public TwoBoneIKConstraint ikLeft;
        public TwoBoneIKConstraint ikRight;
        public Transform IKHandTargetLeft;
        public Transform IKHandTargetRight;
        public CharacterRagdoll ragdoll;
        public RigCreator rigCreator;
        public CharacterCustomization customization;
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private static readonly int Lean = Animator.StringToHash("Floor Lean Forward");
    private readonly List<(Transform Bone, Vector3 Position, Quaternion Rotation)> _pose = new List<(Transform, Vector3, Quaternion)>();
    private Character character;

    /// <summary>The standing pose is the skeleton below the hip as it is when this is added.</summary>
    private void Awake()
    {
        character = GetComponent<Character>();
        foreach (Transform bone in character.refs.hip.GetComponentsInChildren<Transform>(true))
        {
            if (bone != character.refs.hip.transform)
            {
                _pose.Add((bone, bone.localPosition, bone.localRotation));
            }
        }
    }

    /// <summary>Standing animation: every bone below the hip back in the standing pose, no forward lean.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach ((Transform bone, Vector3 position, Quaternion rotation) in _pose)
        {
            bone.localPosition = position;
            bone.localRotation = rotation;
        }
        character.refs.animator.SetFloat(Lean, 0f);
    }

    /// <summary>The hand targets follow the animated hands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureIK()
    {
        CharacterRagdoll ragdoll = character.refs.ragdoll;
        character.refs.IKHandTargetRight.position = ragdoll.partDict[BodypartType.Hand_R].transform.position;
        character.refs.IKHandTargetLeft.position = ragdoll.partDict[BodypartType.Hand_L].transform.position;
    }

    /// <summary>The arms' IK is on only while an item is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleIK()
    {
        float weight = character.data.currentItem != null ? 1f : 0f;
        character.refs.ikRig.weight = weight;
        character.refs.ikLeft.weight = weight;
        character.refs.ikRight.weight = weight;
    }
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    public string GetName() => character.refs.view.Owner.NickName;

    private bool PickUp => (character.data.passedOut || character.data.fullyPassedOut) && !character.data.dead && character.data.carrier == null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => interactor != character && PickUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPrimaryInteractible(Character interactor) => interactor != character && PickUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetInteractionText() => PickUp ? "Carry " + GetName() : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (PickUp)
        {
            character.data.carrier = interactor;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeCarried() => !character.data.dead && character.data.carrier == null;
}

public class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public MonoBehaviour currentHovered;

    private void Awake()
    {
        instance = this;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The game redraws its prompt here; nothing is drawn in this stand-in.</summary>
    public void RefreshInteractablePrompt()
    {
    }
}

public class MainCameraMovement : Zorro.Core.Singleton<MainCameraMovement>
{
    public float spectateZoomMin = 1f;
    public float spectateZoomMax = 6f;
    private bool isRocketing;
    private float spectateZoom = 4f;

    public void StartRocketing()
    {
        isRocketing = true;
    }

    public void StopRocketing()
    {
        isRocketing = false;
    }
}
