// The host's part: loads the plug-in as the loader does, sets up a room of scouts with bodies the
// plug-in can pose, and runs frames as the game does. The tests reuse it.
using System.Collections.Generic;
using EVRODOR;
using ExitGames.Client.Photon;
using PeakTextChat;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Example
{
    public static class Scene
    {
        public const float Step = 0.02f;
        private static readonly string[] FingerNames = { "Index", "Middle", "Ring", "Pinky", "Thumb" };

        public static GameObject PluginObject { get; private set; }
        public static MainCameraMovement Camera { get; private set; }

        /// <summary>
        /// What the game and the loader set up once: camera, interaction, prompt and chat display,
        /// then a GameObject with the plug-in added, so that its Awake runs.
        /// </summary>
        public static void Load()
        {
            if (PluginObject != null)
            {
                return;
            }
            Camera = new GameObject("Camera").AddComponent<MainCameraMovement>();
            new GameObject("Interaction").AddComponent<Interaction>();
            new GameObject("GUI").AddComponent<GUIManager>();
            new GameObject("Chat").AddComponent<TextChatDisplay>();
            PluginObject = new GameObject("Plugin Manager");
            PluginObject.AddComponent<Plugin>();
        }

        /// <summary>
        /// A new room: the first name is the local scout at the origin looking along +Z, the others
        /// stand where given and look at it.
        /// </summary>
        public static List<Character> Room(params (string Name, Vector3 At)[] scouts)
        {
            Character.AllCharacters.Clear();
            Interaction.instance.currentHovered = null;
            for (int i = 0; i < scouts.Length; i++)
            {
                Character c = Scout(scouts[i].Name, i + 1, scouts[i].At);
                Character.AllCharacters.Add(c);
                if (i == 0)
                {
                    Character.localCharacter = c;
                    PhotonNetwork.LocalPlayer = c.refs.view.Owner;
                }
            }
            foreach (Character c in Character.AllCharacters)
            {
                Look(c, c.IsLocal ? c.Head + Vector3.forward : Character.localCharacter.Head);
            }
            PhotonNetwork.InRoom = true;
            return Character.AllCharacters;
        }

        /// <summary>The room the example starts with.</summary>
        public static List<Character> DefaultRoom()
        {
            return Room(("Ana", Vector3.zero), ("Ben", new Vector3(0f, 0f, 1.2f)), ("Cai", new Vector3(-2f, 0f, 2f)), ("Dee", new Vector3(2f, 0f, 2.5f)));
        }

        public static void Look(Character c, Vector3 at)
        {
            Vector3 look = (at - c.Head).normalized;
            Vector3 flat = look;
            flat.y = 0f;
            c.data.lookDirection = look;
            c.data.lookDirection_Flat = flat.normalized;
        }

        /// <summary>Turns the local scout towards the target and makes it the hovered interactible.</summary>
        public static void Aim(Character target)
        {
            Look(Character.localCharacter, target.Head);
            Interaction.instance.currentHovered = target.GetComponent<CharacterInteractible>();
        }

        public static void SetProperty(Character c, string key, object value)
        {
            c.refs.view.Owner.SetCustomProperties(new Hashtable { { key, value } });
        }

        /// <summary>
        /// One frame: the plug-in's FixedUpdate and the physics step, then every Update, then the
        /// scouts' rotation and IK.
        /// </summary>
        public static void Frame()
        {
            Time.deltaTime = Step;
            Time.fixedDeltaTime = Step;
            Time.time += Step;
            Time.frameCount++;
            PluginObject.SendMessage("FixedUpdate");
            Physics.Simulate(Step);
            PluginObject.SendMessage("Update");
            foreach (Character c in Character.AllCharacters.ToArray())
            {
                CharacterAnimations anim = c.GetComponent<CharacterAnimations>();
                c.gameObject.SendMessage("Update");
                c.SetRotation();
                anim.ConfigureIK();
                anim.HandleIK();
            }
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / Step); i++)
            {
                Frame();
            }
        }

        /// <summary>
        /// Builds one scout: player and view, hip with torso, head and both arms as body parts with
        /// rigidbodies and colliders, five fingers on each hand, a skinned mesh bound to that
        /// skeleton, the animator, the IK rig with its two constraints and hand targets, and the
        /// game's animation and interaction components.
        /// </summary>
        public static Character Scout(string name, int actor, Vector3 at)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            Character c = root.AddComponent<Character>();
            c.refs.view = root.AddComponent<PhotonView>();
            c.refs.view.ViewID = actor * 1000 + 1;
            c.refs.view.Owner = new Player(actor, name);
            c.refs.animator = root.AddComponent<Animator>();
            c.refs.ragdoll = new CharacterRagdoll();
            c.refs.customization = new CharacterCustomization();

            Bodypart hip = Part(c, root.transform, BodypartType.Hip, new Vector3(0f, 1f, 0f));
            c.refs.hip = hip;
            c.refs.rigCreator = hip.gameObject.AddComponent<RigCreator>();
            Bodypart torso = Part(c, hip.transform, BodypartType.Torso, new Vector3(0f, 0.25f, 0f));
            c.refs.head = Part(c, torso.transform, BodypartType.Head, new Vector3(0f, 0.4f, 0f));
            for (int side = 1; side >= -1; side -= 2)
            {
                bool right = side > 0;
                Bodypart arm = Part(c, torso.transform, right ? BodypartType.Arm_R : BodypartType.Arm_L, new Vector3(0.2f * side, 0.3f, 0f));
                Bodypart elbow = Part(c, arm.transform, right ? BodypartType.Elbow_R : BodypartType.Elbow_L, new Vector3(0.3f * side, 0f, 0f));
                Bodypart hand = Part(c, elbow.transform, right ? BodypartType.Hand_R : BodypartType.Hand_L, new Vector3(0.22f * side, 0f, 0f));
                for (int f = 0; f < FingerNames.Length; f++)
                {
                    bool thumb = f == 4;
                    Transform parent = hand.transform;
                    Vector3 first = thumb ? new Vector3(0.03f * side, -0.01f, 0.04f) : new Vector3(0.08f * side, 0f, 0.03f - 0.02f * f);
                    Vector3 next = thumb ? new Vector3(0.01f * side, 0f, 0.025f) : new Vector3(0.03f * side, 0f, 0f);
                    for (int joint = 1; joint <= 4; joint++)
                    {
                        string suffix = right ? "_R" : "_L";
                        parent = Child(parent, FingerNames[f] + (joint < 4 ? joint + suffix : suffix + "_end"), joint == 1 ? first : next).transform;
                    }
                }
            }

            Transform[] bones = hip.GetComponentsInChildren<Transform>(true);
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bind[i] = bones[i].worldToLocalMatrix;
            }
            SkinnedMeshRenderer skin = Child(root.transform, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            skin.bones = bones;
            skin.sharedMesh = new Mesh { name = "Scout", bindposes = bind };

            GameObject ik = Child(root.transform, "IK", Vector3.zero);
            c.refs.ikRig = ik.AddComponent<Rig>();
            c.refs.ikRight = Child(ik.transform, "IK_Arm_R", Vector3.zero).AddComponent<TwoBoneIKConstraint>();
            c.refs.ikLeft = Child(ik.transform, "IK_Arm_L", Vector3.zero).AddComponent<TwoBoneIKConstraint>();
            c.refs.ikRight.data.targetRotationWeight = 1f;
            c.refs.ikLeft.data.targetRotationWeight = 1f;
            c.refs.IKHandTargetRight = Child(ik.transform, "Target_R", Vector3.zero).transform;
            c.refs.IKHandTargetLeft = Child(ik.transform, "Target_L", Vector3.zero).transform;

            root.AddComponent<CharacterAnimations>();
            root.AddComponent<CharacterInteractible>();
            return c;
        }

        private static GameObject Child(Transform parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }

        private static Bodypart Part(Character c, Transform parent, BodypartType type, Vector3 local)
        {
            GameObject go = Child(parent, type.ToString(), local);
            go.AddComponent<Rigidbody>().linearDamping = 2f;
            go.AddComponent<Collider>();
            Bodypart part = go.AddComponent<Bodypart>();
            part.partType = type;
            c.refs.ragdoll.partList.Add(part);
            c.refs.ragdoll.partDict[type] = part;
            return part;
        }
    }
}
