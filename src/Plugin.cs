using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Zorro.Core;

namespace EVRODOR;

/// <summary>
/// The chat plugin is only a soft dependency: without it the plugin still loads, and the chat
/// commands stay unhooked while the prompt keeps working.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("com.borealityy.peaktextchat", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "ralravik.peak.evrodor";
    public const string NAME = "RalraVik";
    public const string VERSION = "1.8.4";

    /// <summary>
    /// PROP holds a hug target's PhotonView ID, OFFER (-1) for open arms, GROUP (-2) for a
    /// group-hug centre, or 0 for no hug; ScanOthers reads any positive value as a view ID.
    /// </summary>
    private const string PROP = "evrodor";
    private const int OFFER = -1;
    private const int GROUP = -2;
    /// <summary>
    /// PROP_SIDE carries the group place index 0-19 or -1 for a plain hug; PROP_YAW carries a group
    /// centre's front heading in whole degrees.
    /// </summary>
    private const string PROP_SIDE = "khugs";
    private const string PROP_YAW = "khugy";
    /// <summary>
    /// NOTE_COOLDOWN suppresses a repeat "coming in" chat note from the same actor for 5 s;
    /// ANSWER_SECONDS ends a one-sided hug that is not returned within 3 s.
    /// </summary>
    private const float NOTE_COOLDOWN = 5f;
    private const float ANSWER_SECONDS = 3f;
    /// <summary>
    /// Time in seconds for Hug.Blend and Hug.CloseBlend to travel from 0 to 1 under
    /// Mathf.MoveTowards; the hold blends reuse BLEND_SECONDS.
    /// </summary>
    private const float BLEND_SECONDS = 0.3f;
    private const float CLOSE_SECONDS = 0.5f;
    private const float SCAN_SECONDS = 0.1f;
    /// <summary>
    /// NEAR_PICK is the fallback radius in metres when nobody lies inside the PICK_ANGLE cone
    /// (degrees) around the look direction.
    /// </summary>
    private const float NEAR_PICK = 1.5f;
    private const float PICK_ANGLE = 50f;
    /// <summary>
    /// A remote player's claimed hug or hold partner farther than 8 m chest to chest is treated as
    /// no partner, so stale or far-off claims draw no pose.
    /// </summary>
    private const float REMOTE_MAX = 8f;
    /// <summary>
    /// The forward-lean animator weight grows from 0 at a 1.4 m chest distance to full at 0.7 m,
    /// through Mathf.InverseLerp in AnimUpdatePostfix.
    /// </summary>
    private const float LEAN_FAR = 1.4f;
    private const float LEAN_NEAR = 0.7f;
    /// <summary>
    /// Clasp spring between the two hands: acceleration per metre of excess gap, capped at
    /// CLASP_MAX m/s².
    /// </summary>
    private const float CLASP_K = 150f;
    private const float CLASP_MAX = 50f;
    /// <summary>
    /// Approach pull before the embrace: none at 0.5 m chest distance, full PULL_ACC (6 m/s²) from
    /// 1.0 m on, doubled by PULL_MUTUAL once both hug each other.
    /// </summary>
    private const float PULL_ACC = 6f;
    private const float PULL_REST = 0.5f;
    private const float PULL_RANGE = 0.5f;
    private const float PULL_MUTUAL = 2f;
    /// <summary>
    /// Spring-damper used once the two are close: 25 m/s² per metre of error, 4 per m/s of closing
    /// speed, clamped to 8 m/s².
    /// </summary>
    private const float HOLD_K = 25f;
    private const float HOLD_DAMP = 4f;
    private const float HOLD_MAX = 8f;
    /// <summary>
    /// Horizontal chest distance below which a releasing pair is pushed apart and a hand-holding
    /// pair is pushed back out; a pair farther apart than this regains collision.
    /// </summary>
    private const float SEPARATE = 0.68f;
    /// <summary>
    /// A pair no longer refreshed gets this many seconds before its colliders collide again, with
    /// RELEASE_ACC as the base of the push apart.
    /// </summary>
    private const float RELEASE_SECONDS = 2.5f;
    private const float RELEASE_ACC = 6f;

    /// <summary>
    /// The integer settings below are centimetres, degrees or percent and are turned into metres,
    /// radians or fractions with 0.01 or Deg2Rad where used.
    /// </summary>
    private const int HUG_SECONDS = 12;
    private const int MAX_DIST_CM = 450;
    private const int PICK_DIST_CM = 400;
    /// <summary>
    /// Open-arms directions for OpenDir: the forward angle turns the limb from pointing straight
    /// out sideways towards the front, the up angle raises it (negative values point below
    /// horizontal).
    /// </summary>
    private const int OPEN_ARM_FWD_DEG = 18;
    private const int OPEN_ARM_UP_DEG = -27;
    private const int OPEN_FOREARM_FWD_DEG = 30;
    private const int OPEN_FOREARM_UP_DEG = -10;
    private const int OPEN_HAND_FWD_DEG = 30;
    private const int OPEN_HAND_UP_DEG = 12;
    /// <summary>
    /// Fallback upper and fore arm lengths in metres, used when the measured right-arm segments are
    /// 5 cm or shorter.
    /// </summary>
    private const float OPEN_UPPER_M = 0.39f;
    private const float OPEN_FORE_M = 0.21f;
    /// <summary>
    /// The wanted palm normal is world up tilted 40 degrees towards the body's front.
    /// </summary>
    private const int OPEN_PALM_FWD_DEG = 40;
    /// <summary>
    /// Shoulder and elbow each take 35% of the measured palm roll; the wrist then corrects what is
    /// left, clamped to ±WRIST_ROLL_MAX degrees.
    /// </summary>
    private const int ROLL_SHOULDER_PCT = 35;
    private const int ROLL_ELBOW_PCT = 35;
    private const float WRIST_ROLL_MAX = 70f;
    /// <summary>
    /// Fraction of CURL_DEG the non-thumb fingers curl in the open-arms pose: 15% gives 9.75, 11.25
    /// and 8.25 degrees per joint.
    /// </summary>
    private const int HAND_CLOSED_PCT = 15;
    /// <summary>
    /// Value the "Floor Lean Forward" animator float is moved towards while approaching: 40%
    /// becomes 0.4.
    /// </summary>
    private const int POSE_LEAN_PCT = 40;
    private const int CLASP_PCT = 100;
    private const int PULL_PCT = 100;
    /// <summary>
    /// EMB_DIST is the chest distance the embrace spring holds (0.36 m) and also the radius of the
    /// inner group ring; the other EMB values place the embrace hand targets behind the partner's
    /// chest.
    /// </summary>
    private const int EMB_DIST_CM = 36;
    private const int EMB_BACK_CM = 15;
    private const int EMB_SIDE_CM = 14;
    private const int EMB_RIGHT_UP_CM = -6;
    private const int EMB_LEFT_UP_CM = -5;
    /// <summary>
    /// Spine lean, sideways head tilt and head nod in degrees at full closeness, scaled by
    /// CloseBlend * Blend.
    /// </summary>
    private const int EMB_LEAN_DEG = 2;
    private const int EMB_TILT_DEG = 40;
    private const int EMB_NOD_DEG = 8;
    /// <summary>
    /// Wanted camera zoom of 2.5 m, clamped to the camera's own spectate zoom limits.
    /// </summary>
    private const int CAMERA_CM = 250;
    /// <summary>
    /// A group hug ends this many seconds after it opened, however many joined.
    /// </summary>
    private const int GROUP_MAX_SECONDS = 30;
    /// <summary>
    /// At most 19 of the 20 places can be taken: FreePlace refuses when 19 others already hold
    /// places.
    /// </summary>
    private const int GROUP_MAX_MEMBERS = 19;
    /// <summary>
    /// Side places 1 and 3 sit 16 cm farther out; side and outer-ring embraces aim 2 cm past the
    /// anchor chest with hands 18 cm apart from the centre line.
    /// </summary>
    private const int GROUP_SIDE_EXTRA_CM = 16;
    private const int GROUP_SIDE_BACK_CM = 2;
    private const int GROUP_SIDE_SPREAD_CM = 18;
    /// <summary>
    /// Radii of the second and third rings in centimetres; the first ring uses EMB_DIST.
    /// </summary>
    private const int GROUP_RING2_CM = 92;
    private const int GROUP_RING3_CM = 142;
    /// <summary>
    /// Two places closer than 0.72 m count as neighbours in NearPlaces and get their bodies paired.
    /// </summary>
    private const int GROUP_NEAR_CM = 72;
    /// <summary>
    /// A place can stand behind another only within 25 degrees of its angle; FrontOf looks for a
    /// member in front within 50 degrees.
    /// </summary>
    private const float GROUP_BEHIND_DEG = 25f;
    private const float GROUP_FRONT_DEG = 50f;
    /// <summary>
    /// 20 places: ring 0 has 4 (front, right, back, left), ring 1 has 8, ring 2 has 8, as
    /// RING_FIRST and RING_COUNT lay out.
    /// </summary>
    private const int PLACES = 20;

    /// <summary>
    /// Hold-hands properties: offer flag (0 or 1), view ID held by the right hand, view ID held by
    /// the left hand (0 = free).
    /// </summary>
    private const string PROP_HO = "khho";
    private const string PROP_HR = "khhr";
    private const string PROP_HL = "khhl";
    /// <summary>
    /// A held-out hand stays up 15 s; a grabbed hand must be held back within 3 s; a mutual hold
    /// ends after the partner has let go for 0.4 s.
    /// </summary>
    private const int HH_OFFER_SECONDS = 15;
    private const float HH_ANSWER = 3f;
    private const float HH_LET_GO = 0.4f;
    /// <summary>
    /// Chest spring rest distance, inner push limit, break distance (30 m) and PickHold range, in
    /// centimetres.
    /// </summary>
    private const int HH_DIST_CM = 80;
    private const int HH_NEAR_CM = 68;
    private const int HH_BREAK_CM = 3000;
    private const int HH_PICK_CM = 200;
    /// <summary>
    /// Grip point: at most 52 cm below the shoulders' midpoint, limited by a 0.57 m reach, and 8 cm
    /// in front of the body.
    /// </summary>
    private const int HH_DROP_CM = 52;
    private const int HH_FWD_CM = 8;
    private const float HH_REACH_M = 0.57f;
    /// <summary>
    /// Body spring between hand holders: 60 m/s² per metre, damping 8, cap 60, or 12 while the
    /// player gives movement input.
    /// </summary>
    private const float HH_K = 60f;
    private const float HH_DAMP = 8f;
    private const float HH_MAX = 60f;
    private const float HH_MAX_MOVING = 12f;
    /// <summary>
    /// Hand spring that pulls each holding hand's rigidbody to the grip point, capped at 40 m/s².
    /// </summary>
    private const float HH_HAND_K = 120f;
    private const float HH_HAND_MAX = 40f;
    /// <summary>
    /// Holding hands curl to 60% of CURL_DEG.
    /// </summary>
    private const int HH_GRIP_PCT = 60;
    /// <summary>
    /// Held-out right arm pose angles for OpenDir, and the palm tilt of 60 degrees from up towards
    /// the front.
    /// </summary>
    private const int HH_OFFER_ARM_FWD_DEG = 30;
    private const int HH_OFFER_ARM_UP_DEG = -45;
    private const int HH_OFFER_FORE_FWD_DEG = 50;
    private const int HH_OFFER_FORE_UP_DEG = -25;
    private const int HH_OFFER_PALM_DEG = 60;

    /// <summary>
    /// Static handle set in Awake so the static Harmony patches can reach the logger and the
    /// per-instance caches.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Accessor for CharacterAnimations' private character field; stays null when the field was not
    /// found, and CharOf then uses GetComponent.
    /// </summary>
    private static AccessTools.FieldRef<CharacterAnimations, Character> _animChar;
    /// <summary>
    /// Number of errors already logged by Fail; it stops at 5.
    /// </summary>
    private static int _errors;
    /// <summary>
    /// Countdown to the next property scan, reset to SCAN_SECONDS.
    /// </summary>
    private float _scan;
    /// <summary>
    /// Prompt visibility from the last frame, so the game's prompt is refreshed only when it
    /// changes.
    /// </summary>
    private bool _promptShown;
    /// <summary>
    /// Last hug property values sent, compared by SetProp to skip identical sends.
    /// </summary>
    private int _propValue;
    private int _propYaw;
    private bool _chatHook;
    /// <summary>
    /// Actor number of the last "coming in" note, paired with _noteTime for the cooldown.
    /// </summary>
    private int _noteActor;
    /// <summary>
    /// Whether this plugin has put the camera into its pulled-back mode.
    /// </summary>
    private bool _camOn;
    private static AccessTools.FieldRef<MainCameraMovement, bool> _isRocketing;
    private static AccessTools.FieldRef<MainCameraMovement, float> _spectateZoom;
    /// <summary>
    /// Neighbour table between places, built once on first use by NearPlaces.
    /// </summary>
    private static bool[,] _near;
    /// <summary>
    /// Last hold property values sent; _hhSent stays false until the first successful send so the
    /// first call always sends.
    /// </summary>
    private int _hhO;
    private int _hhR;
    private int _hhL;
    private bool _hhSent;

    /// <summary>
    /// Reused snapshot of Hugs' keys so TickBlends can remove entries while walking them.
    /// </summary>
    private readonly List<Character> _keys = new List<Character>();
    /// <summary>
    /// Log keys already written; HashSet.Add returning true lets each distinct note be logged once.
    /// </summary>
    private readonly HashSet<string> _restNotes = new HashSet<string>();
    /// <summary>
    /// Starts at -1 so it matches the default side argument of SetProp.
    /// </summary>
    private int _propSide = -1;
    /// <summary>
    /// Extra result of PickWaiting: the place of the person aimed at, or -1, passed on to StartOn
    /// as behind.
    /// </summary>
    private int _pickBehind = -1;
    /// <summary>
    /// Starts far in the past so the first note is never inside the cooldown.
    /// </summary>
    private float _noteTime = -100f;
    private readonly List<Character> _holdKeys = new List<Character>();

    private static readonly int LEAN_HASH = Animator.StringToHash("Floor Lean Forward");
    /// <summary>
    /// Hug state of every character, local and remote, keyed by Character; entries stay until their
    /// blend has faded out.
    /// </summary>
    private static readonly Dictionary<Character, Hug> Hugs = new Dictionary<Character, Hug>();
    /// <summary>
    /// Character pairs whose colliders currently ignore each other, for embraces and hand holds
    /// alike.
    /// </summary>
    private static readonly List<Pair> Pairs = new List<Pair>();
    /// <summary>
    /// Curl in degrees for the first, second and third joint of a finger; ReadFingers keeps at most
    /// three joints, so the index never exceeds 2.
    /// </summary>
    private static readonly float[] CURL_DEG = new float[] { 65f, 75f, 55f };
    private static readonly string[] SIDE_NAMES = new string[] { "front", "right", "back", "left" };
    private static readonly int[] RING_FIRST = new int[] { 0, 4, 12 };
    private static readonly int[] RING_COUNT = new int[] { 4, 8, 8 };
    /// <summary>
    /// Right shoulder, elbow, hand, then left: an arm starts at index k = 0 or 3, its bones are k,
    /// k+1, k+2, and k / 3 gives hand 0 (right) or 1 (left).
    /// </summary>
    private static readonly BodypartType[] ARM_PARTS = new BodypartType[]
    {
        BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Hand_R,
        BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Hand_L
    };
    /// <summary>
    /// Bone names are matched by prefix against these, so any bone whose name starts with one
    /// counts as part of that finger.
    /// </summary>
    private static readonly string[] FINGER_NAMES = new string[] { "Index", "Middle", "Ring", "Pinky", "Thumb" };
    /// <summary>
    /// The game's own targetRotationWeight per IK constraint instance ID, read once and kept so it
    /// can be put back after each hug and hold.
    /// </summary>
    private static readonly Dictionary<int, float> RotGame = new Dictionary<int, float>();
    /// <summary>
    /// Hold-hands state of every character, local and remote.
    /// </summary>
    private static readonly Dictionary<Character, Hold> Holds = new Dictionary<Character, Hold>();

    /// <summary>
    /// Each private field is looked up in its own try block, so a missing one only turns off the
    /// feature that needs it; the patches follow.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        try
        {
            _animChar = AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[EVRODOR] field 'character' not reachable (" + ex.Message + ") - using GetComponent instead");
        }
        try
        {
            _isRocketing = AccessTools.FieldRefAccess<MainCameraMovement, bool>("isRocketing");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[EVRODOR] camera field 'isRocketing' not reachable (" + ex.Message + ")");
        }
        try
        {
            _spectateZoom = AccessTools.FieldRefAccess<MainCameraMovement, float>("spectateZoom");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[EVRODOR] camera field 'spectateZoom' not reachable (" + ex.Message + ") - the camera distance stays at the game's value");
        }

        var harmony = new Harmony(GUID);
        // Patch returns 1 for each hook placed, and the count is logged against the 9 expected.
        int hooks = 0;
        hooks += Patch(harmony, typeof(CharacterAnimations), "ConfigureIK", "ConfigureIKPostfix");
        hooks += Patch(harmony, typeof(CharacterAnimations), "HandleIK", "HandleIKPostfix");
        hooks += Patch(harmony, typeof(CharacterAnimations), "Update", "AnimUpdatePostfix");
        hooks += Patch(harmony, typeof(Character), "SetRotation", "SetRotationPostfix");
        hooks += Patch(harmony, typeof(CharacterInteractible), "IsInteractible", "InteractiblePostfix");
        hooks += Patch(harmony, typeof(CharacterInteractible), "IsPrimaryInteractible", "InteractiblePostfix");
        hooks += Patch(harmony, typeof(CharacterInteractible), "GetInteractionText", "PromptTextPostfix");
        hooks += Patch(harmony, typeof(CharacterInteractible), "Interact", "InteractPostfix");
        // Priority.Last lets this postfix run after other postfixes on CanBeCarried, so its
        // override stays in the result.
        hooks += Patch(harmony, typeof(CharacterInteractible), "CanBeCarried", "CanBeCarriedPostfix", true);

        try
        {
            // The chat manager is found by type name; if the type or its SendChatMessage(string)
            // method is missing, the commands stay off.
            Type chat = AccessTools.TypeByName("PeakTextChat.TextChatManager");
            MethodInfo send = chat != null ? AccessTools.Method(chat, "SendChatMessage", new Type[] { typeof(string) }) : null;
            if (send != null)
            {
                harmony.Patch(send, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SendPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                _chatHook = true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("[EVRODOR] chat hook failed: " + ex.Message);
        }

        Logger.LogInfo("[EVRODOR] " + NAME + " " + VERSION + " loaded - hooks " + hooks + " of 9 | "
            + (_chatHook ? "/hug, /grouphug and /holdhands: PeakTextChat hook ok" : "PeakTextChat NOT found - /hug, /grouphug and /holdhands are off"));
    }

    /// <summary>
    /// Returns 1 when the postfix was attached and 0 when either method is missing or patching
    /// threw, logging the reason either way.
    /// </summary>
    private int Patch(Harmony harmony, Type type, string method, string postfix, bool last = false)
    {
        try
        {
            MethodInfo original = AccessTools.Method(type, method);
            MethodInfo patch = typeof(Plugin).GetMethod(postfix, BindingFlags.NonPublic | BindingFlags.Static);
            if (original == null || patch == null)
            {
                Logger.LogError("[EVRODOR] " + type.Name + "." + method + " not found - that part is off");
                return 0;
            }
            var harmonyMethod = new HarmonyMethod(patch);
            if (last)
            {
                harmonyMethod.priority = Priority.Last;
            }
            harmony.Patch(original, postfix: harmonyMethod);
            return 1;
        }
        catch (Exception ex)
        {
            Logger.LogError("[EVRODOR] hook on " + type.Name + "." + method + " failed: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Harmony prefix on the chat send: returning false stops the original method, so a recognised
    /// command is consumed and never posted; any other text returns true and is sent as usual.
    /// </summary>
    private static bool SendPrefix(string message)
    {
        try
        {
            if (Instance == null || string.IsNullOrEmpty(message))
            {
                return true;
            }
            string text = message.Trim();
            // The character after the word must be whitespace or the end, so "/holdhands x"
            // matches and "/holdhandsx" does not.
            if (text.StartsWith("/holdhands", StringComparison.OrdinalIgnoreCase) && (text.Length == 10 || char.IsWhiteSpace(text[10])))
            {
                Instance.HoldCommand();
                return false;
            }
            if (text.StartsWith("/grouphug", StringComparison.OrdinalIgnoreCase) && (text.Length == 9 || char.IsWhiteSpace(text[9])))
            {
                Instance.GroupCommand();
                return false;
            }
            // "/hug" is tested last; "/grouphug" and "/holdhands" do not start with it, so the
            // order only matters for readability.
            if (!text.StartsWith("/hug", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // "/hugs" or "/hugme" fall through here and are sent as ordinary chat.
            if (text.Length > 4 && !char.IsWhiteSpace(text[4]))
            {
                return true;
            }
            Instance.Command();
            return false;
        }
        catch (Exception ex)
        {
            // On any exception the message goes out as normal chat rather than being swallowed.
            if (Instance != null)
            {
                Instance.Logger.LogError("[EVRODOR] /hug failed: " + ex.Message);
            }
            return true;
        }
    }

    /// <summary>
    /// Acts as a toggle: a running hug is stopped; otherwise any hand hold ends, the player joins
    /// someone already offering or hugging towards them, or else opens the arms.
    /// </summary>
    private void Command()
    {
        Character me = Character.localCharacter;
        if (!PhotonNetwork.InRoom || me == null)
        {
            Logger.LogInfo("[EVRODOR] /hug: not in a lobby - nothing started");
            return;
        }
        if (Hugs.TryGetValue(me, out Hug hug) && hug.Active)
        {
            StopLocal(me, hug, "/hug typed again");
            return;
        }
        EndMyHold(me, "/hug typed");
        string why = WhyNot(me);
        if (why != null)
        {
            Logger.LogInfo("[EVRODOR] /hug: not started - " + why);
            Note("You can't hug right now.");
            return;
        }
        // PickWaiting also sets _pickBehind to the place of the person aimed at, so joining a
        // group lines up behind that member.
        Character waiting = PickWaiting(me);
        if (waiting != null)
        {
            StartOn(me, waiting, "/hug", _pickBehind);
            return;
        }
        // hug is null when there was no record; an inactive record still fading out is reused as
        // it is.
        if (hug == null)
        {
            hug = new Hug();
            Hugs[me] = hug;
        }
        hug.Target = null;
        hug.Offer = true;
        hug.Active = true;
        hug.StartTime = Time.time;
        // 999 stands for "distance not yet measured"; ConfigureIKPostfix overwrites it every
        // frame.
        hug.Dist = 999f;
        hug.WasMutual = false;
        hug.Group = false;
        hug.Side = -1;
        // Publishes OFFER so other clients see open arms and may step in.
        SetProp(OFFER, -1, 0);
        Logger.LogInfo("[EVRODOR] hug start: open arms" + (me.data.currentItem != null ? " (holding an item: the item pose stays)" : ""));
    }

    /// <summary>
    /// Makes the local player the centre of a group hug facing the current look direction; others
    /// join into the 20 places around it.
    /// </summary>
    private void GroupCommand()
    {
        Character me = Character.localCharacter;
        if (!PhotonNetwork.InRoom || me == null)
        {
            Logger.LogInfo("[EVRODOR] /grouphug: not in a lobby - nothing started");
            return;
        }
        if (Hugs.TryGetValue(me, out Hug hug) && hug.Active)
        {
            StopLocal(me, hug, "/grouphug typed while a hug was running");
            return;
        }
        EndMyHold(me, "/grouphug typed");
        string why = WhyNot(me);
        if (why != null)
        {
            Logger.LogInfo("[EVRODOR] /grouphug: not started - " + why);
            Note("You can't hug right now.");
            return;
        }
        if (hug == null)
        {
            hug = new Hug();
            Hugs[me] = hug;
        }
        Vector3 look = me.data.lookDirection_Flat;
        // Atan2(x, z) gives the heading with 0 along +Z and 90 along +X, Repeat folds it into
        // 0-360: looking along (1, 0, 0) gives 90, along (0, 0, -1) gives 180, and a zero look
        // falls back to 0.
        int yaw = look.sqrMagnitude > 0.0001f ? Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 360f)) : 0;
        hug.Target = null;
        hug.Offer = true;
        hug.Active = true;
        hug.StartTime = Time.time;
        hug.Dist = 999f;
        hug.WasMutual = false;
        hug.Group = true;
        hug.Side = -1;
        hug.Yaw = yaw;
        hug.GroupStart = Time.time;
        hug.MemberCount = 0;
        hug.SeenMembers = 0;
        // Places are emptied here; UpdateGroups refills them every frame from the members' own hug
        // records.
        for (int i = 0; i < PLACES; i++)
        {
            hug.Members[i] = null;
        }
        SetProp(GROUP, -1, yaw);
        Logger.LogInfo("[EVRODOR] hug start: open arms for a group hug (front at " + yaw + " degrees)" + (me.data.currentItem != null ? " (holding an item: the item pose stays)" : ""));
    }

    /// <summary>
    /// Starts hugging t; if t is an active group centre, a free place is chosen first (behind names
    /// the place to stand behind) and the hug is refused when none is left.
    /// </summary>
    private void StartOn(Character me, Character t, string how, int behind = -1)
    {
        int side = -1;
        string behindText = "";
        if (Hugs.TryGetValue(t, out Hug middle) && middle.Active && middle.Group)
        {
            side = FreePlace(me, t, middle, behind);
            if (side < 0)
            {
                Logger.LogInfo("[EVRODOR] hug not started: no free place in the group hug of " + NameOf(t) + (behind >= 0 ? " behind " + PlaceText(behind) : ""));
                Note("That group hug is full.");
                return;
            }
            // The member name is only used for the log line.
            if (behind >= 0 && behind < PLACES && middle.Members[behind] != null)
            {
                behindText = ", behind " + NameOf(middle.Members[behind]);
            }
        }
        else
        {
            // A plain hug keeps no ring information from an earlier choice.
            behind = -1;
        }
        EndMyHold(me, "a hug started");
        if (!Hugs.TryGetValue(me, out Hug hug))
        {
            hug = new Hug();
            Hugs[me] = hug;
        }
        hug.Target = t;
        hug.Offer = false;
        hug.Active = true;
        hug.StartTime = Time.time;
        hug.Dist = 999f;
        hug.WasMutual = false;
        hug.Group = false;
        hug.Side = side;
        hug.Behind = behind;
        // The target's view ID plus the chosen place go out as player properties; the yaw is only
        // sent by group centres.
        SetProp(t.refs.view.ViewID, side, 0);
        Logger.LogInfo("[EVRODOR] hug start: -> " + NameOf(t) + " (" + how + ")"
            + (side >= 0 ? ", group hug, " + PlaceText(side) + behindText : "")
            + (me.data.currentItem != null ? " (holding an item: the item pose stays, no embrace)" : ""));
    }

    /// <summary>
    /// Direction of a side around a heading: side 0 is the front, 1 is 90 degrees clockwise seen
    /// from above, and so on.
    /// </summary>
    private static Vector3 SideDir(int yaw, int side)
    {
        return Quaternion.Euler(0f, yaw + 90f * side, 0f) * Vector3.forward;
    }

    /// <summary>
    /// Places 0-3 are ring 0, 4-11 ring 1, 12-19 ring 2.
    /// </summary>
    private static int RingOf(int place)
    {
        if (place >= RING_FIRST[1])
        {
            return place >= RING_FIRST[2] ? 2 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Angle of a place from the group's front: ring 0 at 0/90/180/270; ring 1 at 22.5 + 45n (place
    /// 5 gives 67.5); ring 2 in pairs either side of each quarter, 30, 60, 120, 150 and so on
    /// (place 19 gives 330).
    /// </summary>
    private static float PlaceAngle(int place)
    {
        if (place < RING_FIRST[1])
        {
            return 90f * place;
        }
        if (place < RING_FIRST[2])
        {
            return 22.5f + 45f * (place - RING_FIRST[1]);
        }
        int index = place - RING_FIRST[2];
        return 30f + 90f * (index / 2) + 30f * (index % 2);
    }

    /// <summary>
    /// Radius of a place in metres: front and back 0.36, right and left 0.52, ring 1 0.92, ring 2
    /// 1.42; Max(5, ...) keeps the inner radius at least 5 cm.
    /// </summary>
    private static float PlaceDist(int place)
    {
        if (place < RING_FIRST[1])
        {
            int dist = Mathf.Max(5, EMB_DIST_CM);
            int extra = place == 1 || place == 3 ? GROUP_SIDE_EXTRA_CM : 0;
            return (dist + extra) * 0.01f;
        }
        return (place < RING_FIRST[2] ? GROUP_RING2_CM : GROUP_RING3_CM) * 0.01f;
    }

    private static Vector3 PlaceDir(int yaw, int place)
    {
        return Quaternion.Euler(0f, yaw + PlaceAngle(place), 0f) * Vector3.forward;
    }

    /// <summary>
    /// Readable place name for logs, for example place 5 gives "ring 2, place 2".
    /// </summary>
    private static string PlaceText(int place)
    {
        if (place < 0 || place >= PLACES)
        {
            return "no place";
        }
        if (place < RING_FIRST[1])
        {
            return SIDE_NAMES[place] + " side";
        }
        int ring = RingOf(place);
        return "ring " + (ring + 1) + ", place " + (place - RING_FIRST[ring] + 1);
    }

    /// <summary>
    /// Built once with yaw 0, since the spacing between places does not depend on the heading. All
    /// four inner places are neighbours of each other; the rest by distance: places 4 and 5 are 2 *
    /// 0.92 * sin 22.5 = 0.70 m apart, under 0.72, so they pair.
    /// </summary>
    private static bool NearPlaces(int a, int b)
    {
        if (_near == null)
        {
            bool[,] near = new bool[PLACES, PLACES];
            for (int i = 0; i < PLACES; i++)
            {
                for (int j = 0; j < PLACES; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    Vector3 posI = PlaceDir(0, i) * PlaceDist(i);
                    Vector3 posJ = PlaceDir(0, j) * PlaceDist(j);
                    near[i, j] = (i < RING_FIRST[1] && j < RING_FIRST[1]) || Vector3.Distance(posI, posJ) < GROUP_NEAR_CM * 0.01f;
                }
            }
            _near = near;
        }
        return a >= 0 && b >= 0 && a < PLACES && b < PLACES && _near[a, b];
    }

    /// <summary>
    /// Returns the group centre c belongs to: c itself if it runs a group, its target if c is
    /// placed in that target's active group, otherwise null; mh receives the centre's record.
    /// </summary>
    private static Character MiddleOf(Character c, out Hug mh)
    {
        mh = null;
        if (c == null || !Hugs.TryGetValue(c, out Hug hug) || !hug.Active)
        {
            return null;
        }
        if (hug.Group)
        {
            mh = hug;
            return c;
        }
        if (hug.Side < 0 || hug.Target == null || !Hugs.TryGetValue(hug.Target, out mh) || !mh.Active || !mh.Group)
        {
            mh = null;
            return null;
        }
        return hug.Target;
    }

    /// <summary>
    /// Chooses a free place for c in the group of middle, or -1. With behind &lt; 0 it looks in
    /// ring 0; otherwise in the ring just outside behind's, only within 25 degrees of it. Among the
    /// candidates the lowest score wins: angular offset minus how well the place direction matches
    /// c's current direction from the centre.
    /// </summary>
    private static int FreePlace(Character c, Character middle, Hug mh, int behind)
    {
        if (!Chest(c, out Vector3 mine) || !Chest(middle, out Vector3 centre))
        {
            return -1;
        }
        // c's own place does not count as taken, so a member looking again can keep it.
        int taken = 0;
        for (int i = 0; i < PLACES; i++)
        {
            if (mh.Members[i] != null && mh.Members[i] != c)
            {
                taken++;
            }
        }
        if (taken >= GROUP_MAX_MEMBERS || behind >= PLACES)
        {
            return -1;
        }
        // Behind a ring-2 place there is no further ring, which the next check turns into -1.
        int ring = behind < 0 ? 0 : RingOf(behind) + 1;
        if (ring >= RING_FIRST.Length)
        {
            return -1;
        }
        Vector3 fromMiddle = mine - centre;
        fromMiddle.y = 0f;
        bool hasDir = fromMiddle.sqrMagnitude > 0.0001f;
        if (hasDir)
        {
            fromMiddle.Normalize();
        }
        int best = -1;
        float bestScore = float.MaxValue;
        // Example: behind place 1 (90 degrees) leaves ring-1 places 5 and 6 at 67.5 and 112.5,
        // both 22.5 off; the one on c's side of the centre scores lower.
        for (int place = RING_FIRST[ring]; place < RING_FIRST[ring] + RING_COUNT[ring]; place++)
        {
            if (mh.Members[place] != null && mh.Members[place] != c)
            {
                continue;
            }
            float off = behind < 0 ? 0f : Mathf.Abs(Mathf.DeltaAngle(PlaceAngle(behind), PlaceAngle(place)));
            if (off > GROUP_BEHIND_DEG)
            {
                continue;
            }
            // With no usable direction the term becomes +place * 0.01, so the lowest free index
            // wins. A member standing right of a centre facing yaw 0 gets score -1 for place 1
            // against 0 for place 0.
            float score = off - (hasDir ? Vector3.Dot(fromMiddle, PlaceDir(mh.Yaw, place)) : -place * 0.01f);
            if (score < bestScore)
            {
                bestScore = score;
                best = place;
            }
        }
        return best;
    }

    /// <summary>
    /// For an outer-ring place, finds the member in the next ring inwards closest in angle (under
    /// 50 degrees), then further inwards; ring-0 places get null. The result serves as the embrace
    /// anchor for outer members.
    /// </summary>
    private static Character FrontOf(Hug mh, int place)
    {
        if (place < RING_FIRST[1] || place >= PLACES)
        {
            return null;
        }
        float angle = PlaceAngle(place);
        for (int ring = RingOf(place) - 1; ring >= 0; ring--)
        {
            Character best = null;
            float bestOff = GROUP_FRONT_DEG;
            for (int i = RING_FIRST[ring]; i < RING_FIRST[ring] + RING_COUNT[ring]; i++)
            {
                Character member = mh.Members[i];
                if (member == null)
                {
                    continue;
                }
                float off = Mathf.Abs(Mathf.DeltaAngle(angle, PlaceAngle(i)));
                if (off < bestOff)
                {
                    bestOff = off;
                    best = member;
                }
            }
            if (best != null)
            {
                return best;
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds every group's place table each frame from the hugs aimed at its centre, then makes
    /// the centre hug whoever holds the front place.
    /// </summary>
    private void UpdateGroups()
    {
        foreach (KeyValuePair<Character, Hug> entry in Hugs)
        {
            Character middle = entry.Key;
            Hug group = entry.Value;
            if (middle == null || !group.Group)
            {
                continue;
            }
            for (int i = 0; i < PLACES; i++)
            {
                group.Members[i] = null;
            }
            group.MemberCount = 0;
            // Inactive groups keep empty tables so nothing points into a group that has ended.
            if (!group.Active)
            {
                continue;
            }
            foreach (KeyValuePair<Character, Hug> other in Hugs)
            {
                Character c = other.Key;
                Hug hug = other.Value;
                if (c == null || c == middle || !hug.Active || hug.Group || hug.Target != middle || hug.Side < 0 || hug.Side >= PLACES || c.data == null || c.data.dead)
                {
                    continue;
                }
                Character held = group.Members[hug.Side];
                if (held == null)
                {
                    group.Members[hug.Side] = c;
                    group.MemberCount++;
                }
                else if (ActorOf(c) < ActorOf(held))
                {
                    group.Members[hug.Side] = c;
                }
            }
            Character front = group.Members[0];
            // The centre's own target is the front member; Dist is reset so a new front starts
            // from "unknown".
            if (group.Target != front)
            {
                group.Target = front;
                group.Dist = 999f;
            }
            // The centre stays an open offer while the front place is empty.
            group.Offer = front == null;
        }
    }

    /// <summary>
    /// int.MaxValue on any failure, so a character without an owner loses every tie.
    /// </summary>
    private static int ActorOf(Character c)
    {
        try
        {
            return c.refs.view.Owner.ActorNumber;
        }
        catch
        {
            return int.MaxValue;
        }
    }

    /// <summary>
    /// Builds a log list such as "front A, r2.3 B", giving ring and place for outer members.
    /// </summary>
    private static string GroupNames(Hug h)
    {
        string names = "";
        for (int i = 0; i < PLACES; i++)
        {
            if (h.Members[i] == null)
            {
                continue;
            }
            int ring = RingOf(i);
            names = names + (names.Length > 0 ? ", " : "")
                + (ring == 0 ? SIDE_NAMES[i] : "r" + (ring + 1) + "." + (i - RING_FIRST[ring] + 1))
                + " " + NameOf(h.Members[i]);
        }
        return names;
    }

    private static bool CanHug(Character t)
    {
        if (Instance == null || Hugs.Count == 0 || t == null)
        {
            return false;
        }
        Character me = Character.localCharacter;
        if (me == null || t == me || t.isBot || me.data == null || t.data == null || t.refs == null)
        {
            return false;
        }
        if (!Hugs.TryGetValue(t, out Hug hug) || !hug.Active)
        {
            return false;
        }
        Character middle = MiddleOf(t, out Hug middleHug);
        if (middle != null)
        {
            // A member aimed at passes its own place as behind, so the free place has to exist
            // behind that member.
            if (middle == me || FreePlace(me, middle, middleHug, middle == t ? -1 : hug.Side) < 0)
            {
                return false;
            }
        }
        else if (!hug.Offer && hug.Target != me)
        {
            return false;
        }
        if (me.data.currentItem != null)
        {
            return false;
        }
        CharacterData data = t.data;
        if (data.dead || data.passedOut || data.fullyPassedOut || data.carrier != null)
        {
            return false;
        }
        if (t.refs.customization != null && t.refs.customization.isCannibalizable)
        {
            return false;
        }
        // Compares against the centre when t is in a group, so aiming at another member of my own
        // group gives no prompt.
        if (Hugs.TryGetValue(me, out Hug mine) && mine.Active && mine.Target == (middle != null ? middle : t))
        {
            return false;
        }
        return WhyNot(me) == null;
    }

    /// <summary>
    /// Reports the character as not carriable while a hug or hold with them is on offer, so the
    /// interaction is not taken by carrying.
    /// </summary>
    private static void CanBeCarriedPostfix(CharacterInteractible __instance, ref bool __result)
    {
        try
        {
            if (__result && (CanHug(__instance.character) || CanHold(__instance.character)))
            {
                __result = false;
            }
        }
        catch (Exception ex)
        {
            Fail("carry", ex);
        }
    }

    /// <summary>
    /// Makes the character interactible whenever a hug or hold with them is possible, even if the
    /// game said no.
    /// </summary>
    private static void InteractiblePostfix(CharacterInteractible __instance, ref bool __result)
    {
        try
        {
            if (!__result && (CanHug(__instance.character) || CanHold(__instance.character)))
            {
                __result = true;
            }
        }
        catch (Exception ex)
        {
            Fail("prompt", ex);
        }
    }

    /// <summary>
    /// Only fills an empty text, so a prompt the game already shows keeps its wording; hugging
    /// takes precedence over holding hands.
    /// </summary>
    private static void PromptTextPostfix(CharacterInteractible __instance, ref string __result)
    {
        try
        {
            if (!string.IsNullOrEmpty(__result))
            {
                return;
            }
            if (!CanHug(__instance.character))
            {
                if (CanHold(__instance.character))
                {
                    __result = "Hold hands with " + __instance.GetName();
                }
                return;
            }
            // Outside a group the text is "Hug <name>"; in a group it names the centre, read from
            // the centre's own interactible when it has one.
            Character middle = MiddleOf(__instance.character, out Hug _);
            if (middle == null)
            {
                __result = "Hug " + __instance.GetName();
                return;
            }
            string name;
            if (middle == __instance.character)
            {
                name = __instance.GetName();
            }
            else
            {
                CharacterInteractible interactible = middle.GetComponentInChildren<CharacterInteractible>(true);
                name = interactible != null ? interactible.GetName() : NameOf(middle);
            }
            __result = "Group hug " + name;
        }
        catch (Exception ex)
        {
            Fail("prompt text", ex);
        }
    }

    /// <summary>
    /// Only the local interactor starts anything, since each client starts only its own hug or
    /// hold.
    /// </summary>
    private static void InteractPostfix(CharacterInteractible __instance, Character interactor)
    {
        try
        {
            if (interactor == null || !interactor.IsLocal)
            {
                return;
            }
            if (!CanHug(__instance.character))
            {
                if (CanHold(__instance.character))
                {
                    Instance.StartHold(interactor, __instance.character, "prompt");
                }
                return;
            }
            Character middle = MiddleOf(__instance.character, out Hug _);
            // When a member rather than the centre was aimed at, that member's place becomes
            // behind, so the new hugger lines up behind them.
            int behind = middle != null && middle != __instance.character && Hugs.TryGetValue(__instance.character, out Hug own) ? own.Side : -1;
            Instance.StartOn(interactor, middle != null ? middle : __instance.character, "prompt", behind);
        }
        catch (Exception ex)
        {
            Fail("interact", ex);
        }
    }

    /// <summary>
    /// Decides whether the hovered character can be hugged or held and refreshes the game's prompt
    /// only when that answer changes.
    /// </summary>
    private void TickPrompt()
    {
        bool show = false;
        Interaction interaction = Interaction.instance;
        if ((Hugs.Count > 0 || Holds.Count > 0) && interaction != null)
        {
            CharacterInteractible hovered = interaction.currentHovered as CharacterInteractible;
            show = hovered != null && (CanHug(hovered.character) || CanHold(hovered.character));
        }
        if (show == _promptShown)
        {
            return;
        }
        _promptShown = show;
        GUIManager gui = GUIManager.instance;
        if (gui != null)
        {
            gui.RefreshInteractablePrompt();
        }
    }

    /// <summary>
    /// Shows a chat note when someone starts hugging the local player; the same actor within
    /// NOTE_COOLDOWN gets no second note, and a missing owner counts as actor 0.
    /// </summary>
    private void Incoming(Character from)
    {
        try
        {
            Photon.Realtime.Player owner = from.refs.view.Owner;
            int actor = owner != null ? owner.ActorNumber : 0;
            if (actor == _noteActor && Time.time - _noteTime < NOTE_COOLDOWN)
            {
                return;
            }
            _noteActor = actor;
            _noteTime = Time.time;
            Note(NameOf(from) + " is coming in with a hug");
            Logger.LogInfo("[EVRODOR] chat line shown: " + NameOf(from) + " is coming in with a hug");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[EVRODOR] chat line not shown: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first reason the character cannot hug or hold hands, or null when it can;
    /// callers use null as "allowed".
    /// </summary>
    private static string WhyNot(Character c)
    {
        CharacterData data = c.data;
        if (data == null)
        {
            return "no character data";
        }
        if (data.dead)
        {
            return "dead";
        }
        if (data.passedOut || data.fullyPassedOut)
        {
            return "passed out";
        }
        if (data.fallSeconds > 0f)
        {
            return "fallen over";
        }
        if (data.isClimbing || data.isRopeClimbing || data.isVineClimbing)
        {
            return "climbing";
        }
        if (data.carrier != null)
        {
            return "being carried";
        }
        return null;
    }

    /// <summary>
    /// Picks whom the local player joins: characters with an active hug within 4 m of the head that
    /// are offering, hugging me, or in a group with room. The lowest score, angle in degrees plus 8
    /// per metre, wins: 10 degrees at 1 m scores 18, 0 degrees at 2 m scores 16.
    /// </summary>
    private Character PickWaiting(Character me)
    {
        Vector3 head = me.Head;
        Vector3 look = me.data.lookDirection;
        float maxDist = Mathf.Max(50, PICK_DIST_CM) * 0.01f;
        float bestScore = float.MaxValue;
        float nearest = NEAR_PICK;
        Character best = null;
        Character nearPick = null;
        int bestBehind = -1;
        int nearBehind = -1;
        _pickBehind = -1;
        List<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character other = all[i];
            if (other == null || other == me || other.isBot || other.data == null || other.data.dead || other.refs == null || other.refs.view == null
                || !Hugs.TryGetValue(other, out Hug hug) || !hug.Active)
            {
                continue;
            }
            Character middle = MiddleOf(other, out Hug middleHug);
            int behind = middle != null && middle != other ? hug.Side : -1;
            if (middle != null)
            {
                if (middle == me || FreePlace(me, middle, middleHug, behind) < 0)
                {
                    continue;
                }
            }
            else if (!hug.Offer && hug.Target != me)
            {
                continue;
            }
            // Group members resolve to their centre, since the hug always targets the centre.
            Character pick = middle != null ? middle : other;
            if (!Chest(other, out Vector3 chest))
            {
                continue;
            }
            Vector3 toChest = chest - head;
            float dist = toChest.magnitude;
            if (dist > maxDist)
            {
                continue;
            }
            // The nearest candidate under NEAR_PICK is kept as a fallback even when it is outside
            // the cone.
            if (dist < nearest)
            {
                nearest = dist;
                nearPick = pick;
                nearBehind = behind;
            }
            float angle = Vector3.Angle(look, toChest);
            // Outside the cone only someone already hugging me stays a candidate, scored as if
            // right at the cone's edge.
            if (angle > PICK_ANGLE)
            {
                if (hug.Target != me)
                {
                    continue;
                }
                angle = PICK_ANGLE;
            }
            float score = angle + dist * 8f;
            if (score < bestScore)
            {
                bestScore = score;
                best = pick;
                bestBehind = behind;
            }
        }
        // _pickBehind follows whichever candidate is returned.
        _pickBehind = best != null ? bestBehind : nearBehind;
        return best != null ? best : nearPick;
    }

    /// <summary>
    /// Only marks the hug inactive and publishes 0; the record stays until TickBlends has faded the
    /// pose out and restored the IK.
    /// </summary>
    private void StopLocal(Character me, Hug h, string why)
    {
        h.Active = false;
        SetProp(0, -1, 0);
        Logger.LogInfo("[EVRODOR] hug end: " + why);
    }

    /// <summary>
    /// Sends the three hug properties together and skips a send when all three match the last
    /// values.
    /// </summary>
    private void SetProp(int viewId, int side = -1, int yaw = 0)
    {
        try
        {
            if (_propValue == viewId && _propSide == side && _propYaw == yaw)
            {
                return;
            }
            _propValue = viewId;
            _propSide = side;
            _propYaw = yaw;
            if (PhotonNetwork.LocalPlayer != null)
            {
                var props = new Hashtable();
                props.Add(PROP, viewId);
                props.Add(PROP_SIDE, side);
                props.Add(PROP_YAW, yaw);
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[EVRODOR] could not set the player property: " + ex.Message);
        }
    }

    /// <summary>
    /// Looks up the chat display by reflection on every call, adds the text wrapped in a colour
    /// tag, and does nothing when the plugin or its members are missing.
    /// </summary>
    private static void Note(string msg)
    {
        try
        {
            Type display = AccessTools.TypeByName("PeakTextChat.TextChatDisplay");
            object instance = display != null ? AccessTools.Field(display, "instance").GetValue(null) : null;
            MethodInfo add = display != null ? AccessTools.Method(display, "AddMessage", new Type[] { typeof(string) }) : null;
            if (instance != null && add != null)
            {
                add.Invoke(instance, new object[] { "<color=#FFA500>" + msg + "</color>" });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the arm's bind-pose rest rotations; any exception becomes a note with Ok false, and
    /// each distinct note is logged once per session.
    /// </summary>
    private ArmRest RestOf(Character c)
    {
        var rest = new ArmRest();
        string note;
        try
        {
            note = ReadRest(c, rest);
        }
        catch (Exception ex)
        {
            rest.Ok = false;
            note = "rest pose not readable (" + ex.GetType().Name + ": " + ex.Message + ") - the IK alone is used";
        }
        if (_restNotes.Add(note))
        {
            Logger.LogInfo("[EVRODOR] open arms: " + note);
        }
        return rest;
    }

    /// <summary>
    /// First checks that the six arm bones form two chains (elbow under shoulder, hand under elbow
    /// directly), then looks for a skinned mesh that binds all six bones and their parents. From
    /// such a mesh each bone's bind-pose local rotation is taken; the returned text describes the
    /// outcome, and Ok is set only on success.
    /// </summary>
    private static string ReadRest(Character c, ArmRest rest)
    {
        for (int i = 0; i < 6; i++)
        {
            if (!Body(c, ARM_PARTS[i], out Bodypart part))
            {
                return "no body part " + ARM_PARTS[i] + " - the IK alone is used";
            }
            rest.Bone[i] = part.transform;
            if (rest.Bone[i].parent == null)
            {
                return ARM_PARTS[i] + " hangs on nothing - the IK alone is used";
            }
            // i % 3 is 0 for the shoulders, whose parent can be anything; elbows and hands must
            // hang directly on the previous bone.
            if (i % 3 != 0 && rest.Bone[i].parent != rest.Bone[i - 1])
            {
                return ARM_PARTS[i] + " does not hang directly on " + ARM_PARTS[i - 1] + " - the IK alone is used";
            }
        }
        string why = "no skinned mesh carries all six arm bones";
        foreach (SkinnedMeshRenderer skin in c.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = skin != null ? skin.sharedMesh : null;
            Transform[] bones = mesh != null ? skin.bones : null;
            if (bones == null || bones.Length == 0)
            {
                continue;
            }
            int[] self = new int[6];
            int[] parent = new int[6];
            bool all = true;
            for (int i = 0; i < 6 && all; i++)
            {
                self[i] = Array.IndexOf(bones, rest.Bone[i]);
                parent[i] = Array.IndexOf(bones, rest.Bone[i].parent);
                all = self[i] >= 0 && parent[i] >= 0;
            }
            if (!all)
            {
                continue;
            }
            Matrix4x4[] bind = mesh.bindposes;
            if (bind == null || bind.Length != bones.Length)
            {
                why = "mesh '" + mesh.name + "' gives no bind poses";
                continue;
            }
            bool ok = true;
            for (int i = 0; i < 6 && ok; i++)
            {
                // Bind poses are inverse bone matrices, so bind[parent] * inverse(bind[self]) is
                // the bone's local matrix under its parent at bind time.
                Matrix4x4 local = bind[parent[i]] * bind[self[i]].inverse;
                Vector3 axisX = local.GetColumn(0);
                Vector3 axisY = local.GetColumn(1);
                Vector3 axisZ = local.GetColumn(2);
                Vector3 bindPos = local.GetColumn(3);
                Vector3 nowPos = rest.Bone[i].localPosition;
                // A near-zero axis or a negative triple product (a mirrored basis) makes the bind
                // pose unusable for a rotation.
                if (axisY.sqrMagnitude < 1e-08f || axisZ.sqrMagnitude < 1e-08f || Vector3.Dot(Vector3.Cross(axisY, axisZ), axisX) <= 0f)
                {
                    why = "mesh '" + mesh.name + "': empty or mirrored bind pose at " + ARM_PARTS[i];
                    ok = false;
                }
                else if (nowPos.sqrMagnitude > 0.0001f && (bindPos.sqrMagnitude < 1e-08f || Vector3.Angle(bindPos, nowPos) > 10f))
                {
                    why = "mesh '" + mesh.name + "': " + ARM_PARTS[i] + " sits somewhere else than in the bind pose";
                    ok = false;
                }
                else
                {
                    // The rest rotation is rebuilt from the matrix's Z and Y columns.
                    rest.Rest[i] = Quaternion.LookRotation(axisZ, axisY);
                }
            }
            if (ok)
            {
                rest.Ok = true;
                string fingers;
                try
                {
                    fingers = ReadFingers(rest, bones, bind);
                }
                catch (Exception ex)
                {
                    rest.Fingers = false;
                    fingers = "fingers not readable (" + ex.GetType().Name + ": " + ex.Message + ") - the hands stay as animated";
                }
                return "rest pose from mesh '" + mesh.name + "' (" + bones.Length + " bones); " + fingers;
            }
        }
        return why + " - the IK alone is used";
    }

    /// <summary>
    /// Returns the finger a bone belongs to by name prefix, or null.
    /// </summary>
    private static string FingerName(Transform t)
    {
        string name = t.name;
        for (int i = 0; i < FINGER_NAMES.Length; i++)
        {
            if (name.StartsWith(FINGER_NAMES[i], StringComparison.Ordinal))
            {
                return FINGER_NAMES[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Single-bone version of the bind-pose derivation in ReadRest; false when the bone or its
    /// parent is not in the mesh or the basis is degenerate or mirrored.
    /// </summary>
    private static bool RestRotation(Transform bone, Transform[] bones, Matrix4x4[] bind, out Quaternion rest)
    {
        rest = Quaternion.identity;
        int self = Array.IndexOf(bones, bone);
        int parent = bone.parent != null ? Array.IndexOf(bones, bone.parent) : -1;
        if (self < 0 || parent < 0)
        {
            return false;
        }
        Matrix4x4 local = bind[parent] * bind[self].inverse;
        Vector3 axisX = local.GetColumn(0);
        Vector3 axisY = local.GetColumn(1);
        Vector3 axisZ = local.GetColumn(2);
        if (axisY.sqrMagnitude < 1e-08f || axisZ.sqrMagnitude < 1e-08f || Vector3.Dot(Vector3.Cross(axisY, axisZ), axisX) <= 0f)
        {
            return false;
        }
        rest = Quaternion.LookRotation(axisZ, axisY);
        return true;
    }

    /// <summary>
    /// For each hand, collects finger chains below the hand bone into the flat FBone/FRest lists:
    /// up to three joints per finger, plus any bones between hand and finger roots. Both hands need
    /// an index and a pinky whose end differs from their root, or fingers are switched off.
    /// </summary>
    private static string ReadFingers(ArmRest rest, Transform[] bones, Matrix4x4[] bind)
    {
        rest.Fingers = false;
        rest.F.Clear();
        rest.FBone.Clear();
        rest.FRest.Clear();
        int between = 0;
        for (int hand = 0; hand < 2; hand++)
        {
            Transform handBone = rest.Bone[hand * 3 + 2];
            rest.IndexRoot[hand] = null;
            rest.PinkyRoot[hand] = null;
            rest.IndexEnd[hand] = null;
            rest.PinkyEnd[hand] = null;
            foreach (Transform root in handBone.GetComponentsInChildren<Transform>(true))
            {
                if (root == handBone)
                {
                    continue;
                }
                string name = FingerName(root);
                if (name == null || root.name.EndsWith("_end", StringComparison.Ordinal))
                {
                    continue;
                }
                // A bone whose parent has the same finger name is a later joint, not a root.
                if (root.parent != handBone && FingerName(root.parent) == name)
                {
                    continue;
                }
                // Hand 0 is the right hand, since Bone[2] is Hand_R.
                var finger = new Finger { Hand = hand, Thumb = name == "Thumb", First = rest.FBone.Count, Count = 0 };
                Transform bone = root;
                Transform last = null;
                while (bone != null && finger.Count < 3)
                {
                    if (!RestRotation(bone, bones, bind, out Quaternion boneRest))
                    {
                        break;
                    }
                    rest.FBone.Add(bone);
                    rest.FRest.Add(boneRest);
                    finger.Count++;
                    last = bone;
                    Transform next = null;
                    for (int i = 0; i < bone.childCount && next == null; i++)
                    {
                        if (FingerName(bone.GetChild(i)) == name)
                        {
                            next = bone.GetChild(i);
                        }
                    }
                    finger.Tip = next;
                    // The walk follows the first child of the same finger and stops at an "_end"
                    // bone, which becomes the tip but is not posed.
                    bone = next != null && !next.name.EndsWith("_end", StringComparison.Ordinal) ? next : null;
                }
                if (finger.Count == 0)
                {
                    continue;
                }
                // A single joint with no child has no end distinct from its root, so it is taken
                // back out of the lists and skipped.
                if (finger.Count == 1 && finger.Tip == null)
                {
                    rest.FBone.RemoveAt(rest.FBone.Count - 1);
                    rest.FRest.RemoveAt(rest.FRest.Count - 1);
                    continue;
                }
                rest.F.Add(finger);
                Transform end = finger.Tip != null ? finger.Tip : last;
                if (name == "Index")
                {
                    rest.IndexRoot[hand] = root;
                    rest.IndexEnd[hand] = end;
                }
                if (name == "Pinky")
                {
                    rest.PinkyRoot[hand] = root;
                    rest.PinkyEnd[hand] = end;
                }
                // Bones between the hand and the finger root also get their rest rotation;
                // Contains keeps a bone shared by several fingers in the list once.
                for (Transform up = root.parent; up != null && up != handBone; up = up.parent)
                {
                    if (!rest.FBone.Contains(up) && RestRotation(up, bones, bind, out Quaternion upRest))
                    {
                        rest.FBone.Add(up);
                        rest.FRest.Add(upRest);
                        between++;
                    }
                }
            }
            // FSplit marks where the left hand's bones start; PoseHandFingers and
            // ReleaseHandFingers use it to touch one hand only.
            if (hand == 0)
            {
                rest.FSplit = rest.FBone.Count;
            }
            if (rest.IndexRoot[hand] == null || rest.PinkyRoot[hand] == null || rest.IndexEnd[hand] == rest.IndexRoot[hand] || rest.PinkyEnd[hand] == rest.PinkyRoot[hand])
            {
                return "no usable index or pinky on the " + (hand == 0 ? "right" : "left") + " hand (" + rest.F.Count + " finger chains found) - the hands stay as animated";
            }
        }
        // Per-bone working arrays for PoseFingers are only created once all chains are known,
        // since their length is the final bone count.
        rest.FBase = new Quaternion[rest.FBone.Count];
        rest.FLast = new Quaternion[rest.FBone.Count];
        rest.FHas = new bool[rest.FBone.Count];
        rest.Fingers = true;
        return "open hands: " + rest.F.Count + " fingers, " + (rest.FBone.Count - between) + " joints, " + between + " bones between hand and fingers";
    }

    /// <summary>
    /// Unit direction from a horizontal angle and an elevation: the right arm at 18/-27 gives 0.85
    /// sideways, 0.28 forward and 0.45 down; side -1 mirrors it for the left.
    /// </summary>
    private static Vector3 OpenDir(Vector3 across, Vector3 fwd, float side, int fwdDeg, int upDeg)
    {
        float fwdRad = fwdDeg * Mathf.Deg2Rad;
        float upRad = upDeg * Mathf.Deg2Rad;
        return across * (side * Mathf.Cos(fwdRad) * Mathf.Cos(upRad)) + fwd * (Mathf.Sin(fwdRad) * Mathf.Cos(upRad)) + Vector3.up * Mathf.Sin(upRad);
    }

    /// <summary>
    /// With the finger bones set to their rest rotations for a moment, builds each hand's along
    /// axis (finger roots to finger ends) and across axis (index end to pinky end). Their cross
    /// product, swapped for the left hand so both hands share one handedness, serves as the palm
    /// normal. Both are stored in hand-bone space for HandFrame; the animated rotations are put
    /// back afterwards.
    /// </summary>
    private static string MeasureHands(ArmRest rest)
    {
        int count = rest.FBone.Count;
        Vector3[] animatedEnds = new Vector3[rest.F.Count];
        for (int i = 0; i < rest.F.Count; i++)
        {
            animatedEnds[i] = FingerEnd(rest, rest.F[i]).position;
        }
        Quaternion[] saved = new Quaternion[count];
        for (int i = 0; i < count; i++)
        {
            saved[i] = rest.FBone[i].localRotation;
            rest.FBone[i].localRotation = rest.FRest[i];
        }
        string result = "";
        for (int hand = 0; hand < 2; hand++)
        {
            string label = hand == 0 ? " right " : ", left ";
            rest.HandOk[hand] = false;
            Transform handBone = rest.Bone[hand * 3 + 2];
            Vector3 root = (rest.IndexRoot[hand].position + rest.PinkyRoot[hand].position) * 0.5f;
            Vector3 index = rest.IndexEnd[hand].position;
            Vector3 pinky = rest.PinkyEnd[hand].position;
            Vector3 along = (index + pinky) * 0.5f - root;
            Vector3 across = pinky - index;
            if (along.sqrMagnitude < 1e-08f || across.sqrMagnitude < 1e-08f)
            {
                result = result + label + "not readable (the fingers have no length or do not spread)";
                continue;
            }
            along.Normalize();
            across.Normalize();
            Vector3 palm = hand == 0 ? Vector3.Cross(across, along) : Vector3.Cross(along, across);
            if (palm.sqrMagnitude < 1e-06f)
            {
                result = result + label + "not readable (index and pinky lie in one line)";
                continue;
            }
            palm.Normalize();
            // lean only feeds the log: how far the animated non-thumb finger ends lie from their
            // rest ends along the palm normal.
            float lean = 0f;
            for (int i = 0; i < rest.F.Count; i++)
            {
                Finger finger = rest.F[i];
                if (finger.Hand == hand && !finger.Thumb)
                {
                    lean += Vector3.Dot(animatedEnds[i] - FingerEnd(rest, finger).position, palm);
                }
            }
            rest.LAlong[hand] = handBone.InverseTransformDirection(along);
            rest.LPalm[hand] = handBone.InverseTransformDirection(palm);
            rest.HandOk[hand] = true;
            result = result + label + (lean * 100f).ToString("0.0") + " cm";
        }
        for (int i = 0; i < count; i++)
        {
            rest.FBone[i].localRotation = saved[i];
        }
        return result;
    }

    /// <summary>
    /// The tip bone when there is one, otherwise the last posed joint.
    /// </summary>
    private static Transform FingerEnd(ArmRest rest, Finger f)
    {
        return f.Tip != null ? f.Tip : rest.FBone[f.First + f.Count - 1];
    }

    /// <summary>
    /// Turns the stored hand-space axes back into world directions for the hand's current rotation;
    /// false without finger data.
    /// </summary>
    private static bool HandFrame(ArmRest rest, int hand, out Vector3 along, out Vector3 palm)
    {
        along = palm = Vector3.zero;
        Transform handBone = rest.Bone[hand * 3 + 2];
        if (!rest.Fingers || !rest.HandOk[hand] || handBone == null)
        {
            return false;
        }
        along = handBone.TransformDirection(rest.LAlong[hand]);
        palm = handBone.TransformDirection(rest.LPalm[hand]);
        return true;
    }

    /// <summary>
    /// Poses one arm from its bind rest: swings the shoulder to upper, rolls it by 35% of the palm
    /// error, swings the elbow to fore and rolls it another 35%, then aims the hand along handDir
    /// and rolls the wrist for the rest. At w &lt; 1 the result is blended with the rotations found
    /// on entry. Returns the shoulder swing; bend, roll, wrist and palmOff serve the log, with
    /// palmOff -1 without a hand frame.
    /// </summary>
    private static float PoseArm(ArmRest rest, int k, Vector3 upper, Vector3 fore, Vector3 handDir, Vector3 palmWant, float w, out float bend, out float roll, out float wrist, out float palmOff)
    {
        Transform shoulder = rest.Bone[k];
        Transform elbow = rest.Bone[k + 1];
        Transform hand = rest.Bone[k + 2];
        Quaternion shoulderWas = shoulder.localRotation;
        Quaternion elbowWas = elbow.localRotation;
        Quaternion handWas = hand.localRotation;
        shoulder.localRotation = rest.Rest[k];
        elbow.localRotation = rest.Rest[k + 1];
        hand.localRotation = rest.Rest[k + 2];
        float swing = 0f;
        bend = 0f;
        roll = 0f;
        wrist = 0f;
        palmOff = -1f;

        Vector3 bone = elbow.position - shoulder.position;
        if (bone.sqrMagnitude > 0.0001f)
        {
            swing = Vector3.Angle(bone, upper);
            // FromToRotation is applied on the world rotation, so the bone turns by the smallest
            // arc that lays its segment onto the wanted direction.
            shoulder.rotation = Quaternion.FromToRotation(bone, upper) * shoulder.rotation;
        }
        if (HandFrame(rest, k / 3, out Vector3 along, out Vector3 palm))
        {
            Vector3 palmNow = Vector3.ProjectOnPlane(palm, upper);
            Vector3 palmGoal = Vector3.ProjectOnPlane(palmWant, upper);
            if (palmNow.sqrMagnitude > 1e-06f && palmGoal.sqrMagnitude > 1e-06f)
            {
                roll = Vector3.SignedAngle(palmNow, palmGoal, upper);
            }
            if (roll != 0f)
            {
                shoulder.rotation = Quaternion.AngleAxis(roll * ROLL_SHOULDER_PCT * 0.01f, upper) * shoulder.rotation;
            }
        }
        bone = hand.position - elbow.position;
        if (bone.sqrMagnitude > 0.0001f)
        {
            bend = Vector3.Angle(bone, fore);
            elbow.rotation = Quaternion.FromToRotation(bone, fore) * elbow.rotation;
        }
        if (roll != 0f)
        {
            elbow.rotation = Quaternion.AngleAxis(roll * ROLL_ELBOW_PCT * 0.01f, fore) * elbow.rotation;
        }
        // HandFrame is read again after each change because the hand bone has moved with its
        // parents.
        if (HandFrame(rest, k / 3, out along, out palm))
        {
            hand.rotation = Quaternion.FromToRotation(along, handDir) * hand.rotation;
            if (HandFrame(rest, k / 3, out along, out palm))
            {
                Vector3 palmNow = Vector3.ProjectOnPlane(palm, handDir);
                Vector3 palmGoal = Vector3.ProjectOnPlane(palmWant, handDir);
                if (palmNow.sqrMagnitude > 1e-06f && palmGoal.sqrMagnitude > 1e-06f)
                {
                    wrist = Mathf.Clamp(Vector3.SignedAngle(palmNow, palmGoal, handDir), -WRIST_ROLL_MAX, WRIST_ROLL_MAX);
                    hand.rotation = Quaternion.AngleAxis(wrist, handDir) * hand.rotation;
                }
                if (HandFrame(rest, k / 3, out along, out palm))
                {
                    palmOff = Vector3.Angle(palm, palmWant);
                }
            }
        }
        // At w >= 1 the full pose stays; below that each bone is slerped from its animated entry
        // rotation.
        if (w < 1f)
        {
            shoulder.localRotation = Quaternion.Slerp(shoulderWas, shoulder.localRotation, w);
            elbow.localRotation = Quaternion.Slerp(elbowWas, elbow.localRotation, w);
            hand.localRotation = Quaternion.Slerp(handWas, hand.localRotation, w);
        }
        return swing;
    }

    /// <summary>
    /// Curls the non-thumb fingers of both hands about the palm's side axis. A bone's current
    /// rotation becomes its base unless it still equals what was written last frame. The pose
    /// starts from rest, adds CURL_DEG * closed per joint, is slerped from the base by w and stored
    /// in FLast.
    /// </summary>
    private static void PoseFingers(ArmRest rest, float closed, float w)
    {
        int count = rest.FBone.Count;
        for (int i = 0; i < count; i++)
        {
            Transform bone = rest.FBone[i];
            if (bone == null)
            {
                continue;
            }
            Quaternion now = bone.localRotation;
            if (!rest.FHas[i] || now != rest.FLast[i])
            {
                rest.FBase[i] = now;
            }
            bone.localRotation = rest.FRest[i];
        }
        for (int hand = 0; hand < 2; hand++)
        {
            if (closed <= 0f || !HandFrame(rest, hand, out Vector3 along, out Vector3 palm))
            {
                continue;
            }
            Vector3 axis = Vector3.Cross(along, palm);
            if (axis.sqrMagnitude < 1e-06f)
            {
                continue;
            }
            axis.Normalize();
            for (int i = 0; i < rest.F.Count; i++)
            {
                Finger finger = rest.F[i];
                if (finger.Hand != hand || finger.Thumb)
                {
                    continue;
                }
                for (int j = 0; j < finger.Count; j++)
                {
                    Transform bone = rest.FBone[finger.First + j];
                    if (bone != null)
                    {
                        bone.rotation = Quaternion.AngleAxis(CURL_DEG[j] * closed, axis) * bone.rotation;
                    }
                }
            }
        }
        for (int i = 0; i < count; i++)
        {
            Transform bone = rest.FBone[i];
            if (bone == null)
            {
                continue;
            }
            // FLast and FHas let the next frame and ReleaseFingers tell an untouched bone from one
            // the animator has set again.
            Quaternion pose = w < 1f ? Quaternion.Slerp(rest.FBase[i], bone.localRotation, w) : bone.localRotation;
            bone.localRotation = pose;
            rest.FLast[i] = pose;
            rest.FHas[i] = true;
        }
    }

    /// <summary>
    /// Puts each posed bone back to its base rotation, but only if it still holds the rotation
    /// written last; bones the animation has changed since are left alone.
    /// </summary>
    private static void ReleaseFingers(ArmRest rest)
    {
        if (rest == null || !rest.Fingers || rest.FHas == null)
        {
            return;
        }
        for (int i = 0; i < rest.FHas.Length; i++)
        {
            if (!rest.FHas[i])
            {
                continue;
            }
            rest.FHas[i] = false;
            Transform bone = rest.FBone[i];
            if (bone != null && bone.localRotation == rest.FLast[i])
            {
                bone.localRotation = rest.FBase[i];
            }
        }
    }

    private void Update()
    {
        try
        {
            // Outside a room every record and pair is dropped, collisions come back, and the
            // properties are cleared.
            if (!PhotonNetwork.InRoom)
            {
                if (Hugs.Count > 0)
                {
                    Hugs.Clear();
                }
                if (Holds.Count > 0)
                {
                    Holds.Clear();
                }
                if (Pairs.Count > 0)
                {
                    ReleaseAllPairs("left the lobby");
                }
                if (_propValue != 0)
                {
                    SetProp(0, -1, 0);
                }
                if (_hhO != 0 || _hhR != 0 || _hhL != 0)
                {
                    SendHold(null);
                }
                TickCamera();
                _promptShown = false;
                return;
            }
            TickLocal();
            TickHoldLocal();
            // Property scans run every SCAN_SECONDS rather than every frame; everything below runs
            // each frame.
            _scan -= Time.deltaTime;
            if (_scan <= 0f)
            {
                _scan = SCAN_SECONDS;
                ScanOthers();
                ScanHolds();
            }
            // UpdateGroups comes before TickPairs so neighbour pairs use this frame's places, and
            // TickHoldPairs comes before TickPairs, which releases any pair not marked as seen in
            // this frame.
            UpdateGroups();
            TickHoldPairs();
            TickPairs();
            TickBlends(Time.deltaTime);
            TickHoldBlends(Time.deltaTime);
            TickCamera();
            TickPrompt();
        }
        catch (Exception ex)
        {
            Fail("update", ex);
        }
    }

    /// <summary>
    /// Pulls the camera back while the local hug is close, or while the local player centres a
    /// group with members, through the camera's rocketing mode and zoom; it acts only when the
    /// wanted state changes.
    /// </summary>
    private void TickCamera()
    {
        try
        {
            Character me = Character.localCharacter;
            Hug hug = null;
            bool want = me != null && me.data != null && !me.data.dead && !me.data.fullyPassedOut
                && Hugs.TryGetValue(me, out hug) && hug.Active && (hug.Close || (hug.Group && hug.MemberCount > 0));
            if (want == _camOn)
            {
                return;
            }
            MainCameraMovement cam = Singleton<MainCameraMovement>.Instance;
            if (cam == null)
            {
                _camOn = false;
                return;
            }
            if (want)
            {
                // If the camera is already rocketing, _camOn stays false and the switch is tried
                // again next frame.
                if (_isRocketing != null && _isRocketing(cam))
                {
                    return;
                }
                cam.StartRocketing();
                if (_spectateZoom != null)
                {
                    _spectateZoom(cam) = Mathf.Clamp(CAMERA_CM * 0.01f, cam.spectateZoomMin, cam.spectateZoomMax);
                }
                _camOn = true;
                Logger.LogInfo("[EVRODOR] camera: pulled back (" + CAMERA_CM + " cm)");
            }
            else
            {
                _camOn = false;
                if (me != null)
                {
                    cam.StopRocketing();
                }
                Logger.LogInfo("[EVRODOR] camera: back to normal");
            }
        }
        catch (Exception ex)
        {
            _camOn = false;
            Fail("camera", ex);
        }
    }

    /// <summary>
    /// For each releasing pair that includes the local player, pushes all of the local ragdoll's
    /// parts away from the partner. Acceleration is 6 * (1 - d / 0.68) + 1: at 0.34 m apart that is
    /// 4 m/s². Each client pushes only its own body.
    /// </summary>
    private void FixedUpdate()
    {
        try
        {
            if (Pairs.Count == 0)
            {
                return;
            }
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.ragdoll == null)
            {
                return;
            }
            for (int i = 0; i < Pairs.Count; i++)
            {
                Pair pair = Pairs[i];
                if (pair.Close || (pair.A != me && pair.B != me))
                {
                    continue;
                }
                Character other = pair.A == me ? pair.B : pair.A;
                if (other == null || !Chest(me, out Vector3 mine) || !Chest(other, out Vector3 theirs))
                {
                    continue;
                }
                Vector3 away = mine - theirs;
                away.y = 0f;
                float dist = away.magnitude;
                if (dist >= SEPARATE)
                {
                    continue;
                }
                // Below 2 cm the direction between chests is meaningless, so the push goes against
                // the flat look direction.
                if (dist < 0.02f)
                {
                    away = -me.data.lookDirection_Flat;
                    away.y = 0f;
                }
                if (away.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                Vector3 push = away.normalized * (RELEASE_ACC * (1f - dist / SEPARATE) + 1f);
                List<Bodypart> parts = me.refs.ragdoll.partList;
                for (int j = 0; j < parts.Count; j++)
                {
                    if (parts[j] != null)
                    {
                        parts[j].AddForce(push, ForceMode.Acceleration);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Fail("release", ex);
        }
    }

    /// <summary>
    /// Checks the local hug each frame and stops it when a rule is broken, with separate rules for
    /// a group centre, an open offer and a hug aimed at someone.
    /// </summary>
    private void TickLocal()
    {
        Character me = Character.localCharacter;
        if (me == null || !Hugs.TryGetValue(me, out Hug hug) || !hug.Active)
        {
            if (me == null && _propValue != 0)
            {
                SetProp(0, -1, 0);
            }
            return;
        }
        string why = null;
        if (hug.Group)
        {
            // Each new member restarts the HUG_SECONDS timer; GroupStart stays, so
            // GROUP_MAX_SECONDS still caps the whole group.
            if (hug.MemberCount > hug.SeenMembers)
            {
                hug.StartTime = Time.time;
                Logger.LogInfo("[EVRODOR] group hug: " + hug.MemberCount + " in (" + GroupNames(hug) + ") - the " + HUG_SECONDS + " s start again");
            }
            else if (hug.MemberCount < hug.SeenMembers)
            {
                Logger.LogInfo("[EVRODOR] group hug: one left, " + hug.MemberCount + " in" + (hug.MemberCount > 0 ? " (" + GroupNames(hug) + ")" : ""));
            }
            hug.SeenMembers = hug.MemberCount;
            float groupAge = Time.time - hug.GroupStart;
            if ((why = WhyNot(me)) == null)
            {
                if (groupAge > Mathf.Max(1, GROUP_MAX_SECONDS))
                {
                    why = "group hug: the " + GROUP_MAX_SECONDS + " s are over (" + hug.MemberCount + " in)";
                }
                else if (Time.time - hug.StartTime > Mathf.Max(1, HUG_SECONDS))
                {
                    why = hug.MemberCount == 0 ? "nobody came into the group hug (" + HUG_SECONDS + " s)" : "group hug: time is up (" + hug.MemberCount + " in)";
                }
                else if (groupAge > 0.5f && me.input != null && me.input.jumpWasPressed)
                {
                    why = "jump";
                }
            }
            if (why != null)
            {
                StopLocal(me, hug, why);
            }
            return;
        }
        if (hug.Offer)
        {
            if ((why = WhyNot(me)) == null)
            {
                if (Time.time - hug.StartTime > Mathf.Max(1, HUG_SECONDS))
                {
                    why = "nobody took the offer (" + HUG_SECONDS + " s)";
                }
                else if (Time.time - hug.StartTime > 0.5f && me.input != null && me.input.jumpWasPressed)
                {
                    why = "jump";
                }
            }
            if (why != null)
            {
                StopLocal(me, hug, why);
            }
            return;
        }
        // The timer restarts the first time the hug becomes mutual; losing that state after more
        // than 0.5 s of mutual hugging ends it.
        bool mutual = Mutual(me, hug);
        if (mutual && !hug.WasMutual)
        {
            hug.WasMutual = true;
            hug.MutualSince = Time.time;
            hug.StartTime = Time.time;
            Logger.LogInfo("[EVRODOR] both hug now - my time starts again (" + HUG_SECONDS + " s)");
        }
        else if (!mutual && hug.WasMutual)
        {
            hug.WasMutual = false;
            if (Time.time - hug.MutualSince > 0.5f)
            {
                why = "the other scout let go";
            }
        }
        Hug middle = null;
        bool inGroup = hug.Target != null && hug.Side >= 0 && Hugs.TryGetValue(hug.Target, out middle) && middle.Active && middle.Group;
        // If UpdateGroups gave this place to someone else, a new place is chosen from the same
        // behind and published.
        if (inGroup && (hug.Side >= PLACES || (middle.Members[hug.Side] != null && middle.Members[hug.Side] != me)))
        {
            int place = FreePlace(me, hug.Target, middle, hug.Behind);
            if (place < 0)
            {
                why = "the group hug is full";
            }
            else
            {
                Logger.LogInfo("[EVRODOR] group hug: the " + PlaceText(hug.Side) + " went to " + (hug.Side < PLACES ? NameOf(middle.Members[hug.Side]) : "nobody") + " - taking the " + PlaceText(place));
                hug.Side = place;
                SetProp(hug.Target.refs.view.ViewID, place, 0);
            }
        }
        float age = Time.time - hug.StartTime;
        if (why == null)
        {
            if (hug.Target == null)
            {
                why = "the other scout is gone";
            }
            else if (hug.Target.data == null || hug.Target.data.dead)
            {
                why = "the other scout died";
            }
            else if ((why = WhyNot(me)) == null)
            {
                // age counts from the last restart, so ANSWER_SECONDS applies from the start of an
                // unanswered hug.
                if (!mutual && age > ANSWER_SECONDS)
                {
                    why = "the other scout did not hug back";
                }
                else if (inGroup && age > GROUP_MAX_SECONDS + ANSWER_SECONDS)
                {
                    why = "group hug: time is up";
                }
                else if (!inGroup && age > Mathf.Max(1, HUG_SECONDS))
                {
                    why = "time is up (" + HUG_SECONDS + " s)";
                }
                else if (age > 0.5f && me.input != null && me.input.jumpWasPressed)
                {
                    why = "jump";
                }
                else if (Chest(me, out Vector3 mine) && Chest(hug.Target, out Vector3 theirs))
                {
                    float dist = Vector3.Distance(mine, theirs);
                    // Max(100, MAX_DIST_CM) gives 4.5 m as the break distance.
                    if (dist > Mathf.Max(100, MAX_DIST_CM) * 0.01f)
                    {
                        why = "too far apart (" + dist.ToString("0.0") + " m)";
                    }
                }
            }
        }
        if (why != null)
        {
            StopLocal(me, hug, why);
        }
    }

    /// <summary>
    /// Copies each remote player's hug properties into Hugs. Missing or non-int values count as no
    /// hug. A target must resolve to a living character other than the player, within REMOTE_MAX;
    /// when nothing valid remains the record goes inactive and fades out.
    /// </summary>
    private void ScanOthers()
    {
        List<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (c == null || c.IsLocal || c.isBot || c.refs == null || c.refs.view == null)
            {
                continue;
            }
            Photon.Realtime.Player owner = c.refs.view.Owner;
            if (owner == null)
            {
                continue;
            }
            int value = 0;
            int side = -1;
            int yaw = 0;
            if (owner.CustomProperties != null)
            {
                if (owner.CustomProperties.TryGetValue(PROP, out object raw) && raw is int valueRaw)
                {
                    value = valueRaw;
                }
                if (owner.CustomProperties.TryGetValue(PROP_SIDE, out raw) && raw is int sideRaw)
                {
                    side = sideRaw;
                }
                if (owner.CustomProperties.TryGetValue(PROP_YAW, out raw) && raw is int yawRaw)
                {
                    yaw = yawRaw;
                }
            }
            Hugs.TryGetValue(c, out Hug hug);
            bool alive = c.data != null && !c.data.dead;
            bool offer = value == OFFER && alive;
            bool group = value == GROUP && alive;
            Character target = value > 0 ? FindByView(value) : null;
            if (target != null && (target == c || target.data == null || target.data.dead))
            {
                target = null;
            }
            if (target != null && (!Chest(c, out Vector3 from) || !Chest(target, out Vector3 to) || Vector3.Distance(from, to) > REMOTE_MAX))
            {
                target = null;
            }
            if (target == null && !offer && !group)
            {
                if (hug != null && hug.Active)
                {
                    hug.Active = false;
                    Logger.LogInfo("[EVRODOR] " + NameOf(c) + " stopped hugging");
                }
                continue;
            }
            if (hug == null)
            {
                hug = new Hug();
                Hugs[c] = hug;
            }
            if (group)
            {
                // A group record is reset only when switching into group mode, so its timers
                // survive rescans; the yaw is refreshed on every scan.
                if (!hug.Active || !hug.Group)
                {
                    hug.Group = true;
                    hug.Side = -1;
                    hug.Target = null;
                    hug.Offer = true;
                    hug.Active = true;
                    hug.StartTime = Time.time;
                    hug.Dist = 999f;
                    Logger.LogInfo("[EVRODOR] " + NameOf(c) + " opens the arms for a group hug");
                }
                hug.Yaw = yaw;
                continue;
            }
            // A plain hug is reset only when target, offer or mode changed.
            if (!hug.Active || hug.Group || hug.Target != target || hug.Offer != offer)
            {
                hug.Group = false;
                hug.Side = target != null ? side : -1;
                hug.Target = target;
                hug.Offer = offer;
                hug.Active = true;
                hug.StartTime = Time.time;
                hug.Dist = 999f;
                if (offer)
                {
                    Logger.LogInfo("[EVRODOR] " + NameOf(c) + " opens the arms");
                    continue;
                }
                Logger.LogInfo("[EVRODOR] " + NameOf(c) + " hugs " + NameOf(target) + (hug.Side >= 0 ? " (group hug, " + PlaceText(hug.Side) + ")" : ""));
                // A remote hugging the local player triggers the chat note and, if the local arms
                // are open, an automatic hug back.
                if (target.IsLocal)
                {
                    Incoming(c);
                    TakeUp(c);
                }
            }
            // The place is refreshed every scan, since a member can move to another place without
            // changing target.
            hug.Side = target != null ? side : -1;
        }
    }

    /// <summary>
    /// If the local player is offering open arms (not as a group centre), turns that offer into a
    /// hug aimed at whoever came in.
    /// </summary>
    private void TakeUp(Character from)
    {
        Character me = Character.localCharacter;
        if (me == null || !Hugs.TryGetValue(me, out Hug hug) || !hug.Active || !hug.Offer || hug.Group)
        {
            return;
        }
        StartOn(me, from, "my open arms were taken", -1);
    }

    /// <summary>
    /// Linear search for the non-bot character with this view ID; null when none.
    /// </summary>
    private static Character FindByView(int id)
    {
        List<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (c != null && !c.isBot && c.refs != null && c.refs.view != null && c.refs.view.ViewID == id)
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps each record's blend weights moving and removes records whose fade-out is done. A plain
    /// hug whose target has gone falls inactive; a group reverts to offering. With dt = 1/60 Blend
    /// moves 0.056 per frame, about 18 frames from 0 to 1.
    /// </summary>
    private void TickBlends(float dt)
    {
        if (Hugs.Count == 0)
        {
            return;
        }
        _keys.Clear();
        foreach (KeyValuePair<Character, Hug> entry in Hugs)
        {
            _keys.Add(entry.Key);
        }
        for (int i = 0; i < _keys.Count; i++)
        {
            Character c = _keys[i];
            Hug hug = Hugs[c];
            if (c == null)
            {
                Hugs.Remove(c);
                continue;
            }
            if (hug.Target == null && !hug.Offer)
            {
                if (hug.Group)
                {
                    hug.Offer = true;
                }
                else
                {
                    hug.Active = false;
                }
            }
            hug.Blend = Mathf.MoveTowards(hug.Blend, hug.Active ? 1f : 0f, dt / BLEND_SECONDS);
            hug.CloseBlend = Mathf.MoveTowards(hug.CloseBlend, hug.Active && hug.Close ? 1f : 0f, dt / CLOSE_SECONDS);
            // Removal waits until the pose has faded to zero, and Restore first returns the
            // fingers and IK rotation weights to the game.
            if (!hug.Active && hug.Blend <= 0f)
            {
                Restore(c, hug);
                Hugs.Remove(c);
            }
        }
    }

    /// <summary>
    /// Returns the game's rotation weight for this constraint; the first value read is cached for
    /// the session, so later reads cannot pick up a weight the plugin has lowered.
    /// </summary>
    private static float GameRot(Character c, TwoBoneIKConstraint k)
    {
        int id = k.GetInstanceID();
        if (RotGame.TryGetValue(id, out float rot))
        {
            return rot;
        }
        rot = k.data.targetRotationWeight;
        RotGame[id] = rot;
        if (c != null && c.IsLocal && Instance != null)
        {
            if (Instance._restNotes.Add("rot " + (k == c.refs.ikRight ? "R" : "L")))
            {
                Instance.Logger.LogInfo("[EVRODOR] arm IK: the game's own hand-rotation weight, " + (k == c.refs.ikRight ? "right" : "left") + " arm: " + rot.ToString("0.00") + " (read once, before RalraVik changes it; put back after every hug and hand hold)");
            }
        }
        return rot;
    }

    /// <summary>
    /// Puts back fingers and both IK rotation weights, each in its own try so one failure does not
    /// block the other.
    /// </summary>
    private static void Restore(Character c, Hug h)
    {
        try
        {
            ReleaseFingers(h.Arms);
        }
        catch
        {
        }
        try
        {
            if (!h.RotSaved || c.refs == null)
            {
                return;
            }
            if (c.refs.ikLeft != null)
            {
                c.refs.ikLeft.data.targetRotationWeight = h.RotL;
            }
            if (c.refs.ikRight != null)
            {
                c.refs.ikRight.data.targetRotationWeight = h.RotR;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when the target's active hug aims back at c, or the target is a group centre whose
    /// place c.Side holds c.
    /// </summary>
    private static bool Mutual(Character c, Hug h)
    {
        if (h.Target == null || !Hugs.TryGetValue(h.Target, out Hug other) || !other.Active)
        {
            return false;
        }
        return other.Target == c || (other.Group && h.Side >= 0 && h.Side < PLACES && other.Members[h.Side] == c);
    }

    /// <summary>
    /// Keeps collision pairs in step with the embraces. Pass one pairs each close hug outside the
    /// outer rings with its target; pass two pairs neighbouring close members of each group; pass
    /// three starts a countdown for pairs not refreshed this frame and removes expired ones.
    /// </summary>
    private void TickPairs()
    {
        int frame = Time.frameCount;
        foreach (KeyValuePair<Character, Hug> entry in Hugs)
        {
            Character c = entry.Key;
            Hug hug = entry.Value;
            // Close requires a mutual hug and no item in either character's hands.
            bool close = c != null && hug.Active && hug.Target != null && c.data != null && hug.Target.data != null
                && c.data.currentItem == null && hug.Target.data.currentItem == null && Mutual(c, hug);
            hug.Close = close;
            // Outer-ring members are still marked close but do not pair with the centre; they pair
            // with neighbours in the second pass.
            if (!close || hug.Side >= RING_FIRST[1])
            {
                continue;
            }
            Pair pair = FindPair(c, hug.Target);
            if (pair == null)
            {
                pair = Engage(c, hug.Target, "embrace");
            }
            if (pair == null)
            {
                hug.Close = false;
                continue;
            }
            if (!pair.Close)
            {
                Logger.LogInfo("[EVRODOR] embrace again: " + NameOf(pair.A) + " + " + NameOf(pair.B));
            }
            pair.Close = true;
            pair.Seen = frame;
        }
        foreach (KeyValuePair<Character, Hug> entry in Hugs)
        {
            Hug group = entry.Value;
            if (entry.Key == null || !group.Active || !group.Group || group.MemberCount < 2)
            {
                continue;
            }
            for (int i = 0; i < PLACES; i++)
            {
                Character first = group.Members[i];
                if (first == null || !Hugs.TryGetValue(first, out Hug firstHug) || !firstHug.Close)
                {
                    continue;
                }
                for (int j = i + 1; j < PLACES; j++)
                {
                    // Only places marked near in the neighbour table are paired.
                    if (!NearPlaces(i, j))
                    {
                        continue;
                    }
                    Character second = group.Members[j];
                    if (second == null || !Hugs.TryGetValue(second, out Hug secondHug) || !secondHug.Close)
                    {
                        continue;
                    }
                    Pair pair = FindPair(first, second);
                    if (pair == null)
                    {
                        pair = Engage(first, second, "embrace");
                    }
                    if (pair != null)
                    {
                        pair.Close = true;
                        pair.Seen = frame;
                    }
                }
            }
        }
        for (int i = Pairs.Count - 1; i >= 0; i--)
        {
            Pair pair = Pairs[i];
            // A pair not marked this frame begins letting go: Close false and a RELEASE_SECONDS
            // deadline.
            if (pair.Close && pair.Seen != frame)
            {
                pair.Close = false;
                pair.ReleaseBy = Time.time + RELEASE_SECONDS;
            }
            if (pair.Close)
            {
                continue;
            }
            string why = null;
            // A releasing pair ends when a character has gone, the deadline has passed, or the
            // chests are more than SEPARATE apart on the flat.
            if (pair.A == null || pair.B == null)
            {
                why = "one of them is gone";
            }
            else if (Time.time > pair.ReleaseBy)
            {
                why = "after " + RELEASE_SECONDS.ToString("0.0") + " s";
            }
            else if (Chest(pair.A, out Vector3 chestA) && Chest(pair.B, out Vector3 chestB))
            {
                Vector3 apart = chestA - chestB;
                apart.y = 0f;
                if (apart.magnitude > SEPARATE)
                {
                    why = "the two are " + apart.magnitude.ToString("0.00") + " m apart";
                }
            }
            if (why == null)
            {
                continue;
            }
            Collide(pair, true);
            Logger.LogInfo("[EVRODOR] " + pair.What + " off: " + NameOf(pair.A) + " + " + NameOf(pair.B) + " - their bodies collide again (" + why + ")");
            Pairs.RemoveAt(i);
        }
    }

    /// <summary>
    /// Order-insensitive search: (a, b) finds a pair stored as (b, a).
    /// </summary>
    private static Pair FindPair(Character a, Character b)
    {
        for (int i = 0; i < Pairs.Count; i++)
        {
            Pair pair = Pairs[i];
            if ((pair.A == a && pair.B == b) || (pair.A == b && pair.B == a))
            {
                return pair;
            }
        }
        return null;
    }

    /// <summary>
    /// Collects both characters' solid colliders and makes every pair of them ignore each other; no
    /// pair is made when either side has none.
    /// </summary>
    private Pair Engage(Character a, Character b, string what = "embrace")
    {
        try
        {
            var pair = new Pair { A = a, B = b, CA = Solid(a), CB = Solid(b), What = what, Close = true };
            if (pair.CA.Length == 0 || pair.CB.Length == 0)
            {
                return null;
            }
            Collide(pair, false);
            Pairs.Add(pair);
            Logger.LogInfo("[EVRODOR] " + what + " on: " + NameOf(a) + " + " + NameOf(b) + " - their bodies do not collide with each other now (" + pair.CA.Length + " x " + pair.CB.Length + " colliders)");
            return pair;
        }
        catch (Exception ex)
        {
            Fail("embrace", ex);
            return null;
        }
    }

    /// <summary>
    /// Includes inactive children and skips trigger colliders.
    /// </summary>
    private static Collider[] Solid(Character c)
    {
        Collider[] all = c.GetComponentsInChildren<Collider>(true);
        var solid = new List<Collider>(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && !all[i].isTrigger)
            {
                solid.Add(all[i]);
            }
        }
        return solid.ToArray();
    }

    /// <summary>
    /// on = true lets the colliders collide again, on = false makes them ignore each other; each
    /// call is guarded on its own.
    /// </summary>
    private static void Collide(Pair p, bool on)
    {
        for (int i = 0; i < p.CA.Length; i++)
        {
            Collider first = p.CA[i];
            if (first == null)
            {
                continue;
            }
            for (int j = 0; j < p.CB.Length; j++)
            {
                Collider second = p.CB[j];
                if (second == null || first == second)
                {
                    continue;
                }
                try
                {
                    Physics.IgnoreCollision(first, second, !on);
                }
                catch
                {
                }
            }
        }
    }

    private void ReleaseAllPairs(string why)
    {
        for (int i = 0; i < Pairs.Count; i++)
        {
            Collide(Pairs[i], true);
        }
        Logger.LogInfo("[EVRODOR] " + Pairs.Count + " embrace(s) ended - bodies collide again (" + why + ")");
        Pairs.Clear();
    }

    /// <summary>
    /// Uses the field accessor when it was found in Awake, otherwise GetComponent.
    /// </summary>
    private static Character CharOf(CharacterAnimations anim)
    {
        if (_animChar == null)
        {
            return anim.GetComponent<Character>();
        }
        return _animChar(anim);
    }

    /// <summary>
    /// True while the character's hug pose is still visible (Blend &gt; 0) and it has a target or
    /// an offer; all pose postfixes check this, and the hold pose defers to it.
    /// </summary>
    private static bool Running(Character c, out Hug h)
    {
        h = null;
        if (Hugs.Count == 0 || Instance == null || c == null || !Hugs.TryGetValue(c, out h))
        {
            return false;
        }
        return h.Blend > 0f && (h.Target != null || h.Offer) && c.refs != null && c.data != null;
    }

    /// <summary>
    /// After the game sets the body rotation, turns the rig: a group centre towards its front
    /// heading, weighted by Blend; a close hugger towards the partner's chest, weighted by
    /// CloseBlend * Blend.
    /// </summary>
    private static void SetRotationPostfix(Character __instance)
    {
        try
        {
            if (!Running(__instance, out Hug hug))
            {
                return;
            }
            Character.CharacterRefs refs = __instance.refs;
            if (refs.rigCreator == null)
            {
                return;
            }
            if (hug.Group)
            {
                Transform rig = refs.rigCreator.transform;
                rig.rotation = Quaternion.Slerp(rig.rotation, Quaternion.LookRotation(SideDir(hug.Yaw, 0), Vector3.up), hug.Blend);
                return;
            }
            if (hug.CloseBlend <= 0f || hug.Target == null)
            {
                return;
            }
            if (!Chest(__instance, out Vector3 mine) || !Chest(hug.Target, out Vector3 theirs))
            {
                return;
            }
            Vector3 toTarget = theirs - mine;
            toTarget.y = 0f;
            // 0.0004 is 2 cm squared; closer than that the direction is unreliable.
            if (toTarget.sqrMagnitude < 0.0004f)
            {
                return;
            }
            Transform body = refs.rigCreator.transform;
            body.rotation = Quaternion.Slerp(body.rotation, Quaternion.LookRotation(toTarget, Vector3.up), hug.CloseBlend * hug.Blend);
        }
        catch (Exception ex)
        {
            Fail("SetRotation", ex);
        }
    }

    /// <summary>
    /// Hold-hands IK runs first; the hug pose below then writes the IK hand targets, poses arms and
    /// fingers, leans spine and head, and hands on to Feel.
    /// </summary>
    private static void ConfigureIKPostfix(CharacterAnimations __instance)
    {
        if (Holds.Count > 0)
        {
            HoldIK(__instance);
        }
        try
        {
            Character c = Hugs.Count == 0 ? null : CharOf(__instance);
            if (!Running(c, out Hug hug))
            {
                return;
            }
            Character.CharacterRefs refs = c.refs;
            if (refs.IKHandTargetLeft == null || refs.IKHandTargetRight == null || refs.hip == null || refs.hip.Rig == null || refs.head == null)
            {
                return;
            }
            Plugin plugin = Instance;
            if (!Body(c, BodypartType.Arm_L, out Bodypart armL) || !Body(c, BodypartType.Arm_R, out Bodypart armR))
            {
                return;
            }
            Vector3 shoulderL = armL.transform.position;
            Vector3 shoulderR = armR.transform.position;
            Vector3 across = shoulderR - shoulderL;
            across.y = 0f;
            if (across.sqrMagnitude < 0.0001f)
            {
                return;
            }
            across.Normalize();
            // across points from left to right shoulder, so Cross(across, up) is the body's front.
            Vector3 fwd = Vector3.Cross(across, Vector3.up);
            Vector3 myChest = Vector3.zero;
            Vector3 theirChest = Vector3.zero;
            bool hasTarget = hug.Target != null && Chest(c, out myChest) && Chest(hug.Target, out theirChest);
            Vector3 toTarget = fwd;
            // Dist is remeasured every frame; it stays 999 without a target, which counts as far
            // away in Feel and AnimUpdatePostfix.
            hug.Dist = 999f;
            if (hasTarget)
            {
                Vector3 flat = theirChest - myChest;
                flat.y = 0f;
                hug.Dist = flat.magnitude;
                if (flat.sqrMagnitude >= 0.0004f)
                {
                    toTarget = flat.normalized;
                }
            }
            // side is horizontal and to the right of the direction towards the target.
            Vector3 side = Vector3.Cross(Vector3.up, toTarget);
            // The gap between the hip transform and the hip rigidbody is added to the embrace
            // targets, which are built from rigidbody positions.
            Vector3 hipOffset = refs.hip.transform.position - refs.hip.Rig.position;
            float close = hasTarget ? hug.CloseBlend * hug.Blend : 0f;
            Bodypart spine = null;
            float lean = 0f;
            if (close > 0f && (Body(c, BodypartType.Mid, out spine) || Body(c, BodypartType.Torso, out spine)))
            {
                lean = EMB_LEAN_DEG * close;
                // Checked once per hug: only when hand and head hang below the spine are the hand
                // targets tilted with the spine lean.
                if (!hug.NestChecked)
                {
                    hug.NestChecked = true;
                    hug.Nested = HangsOn(c, BodypartType.Hand_R, spine) && HangsOn(c, BodypartType.Head, spine);
                }
            }
            // With an item in hand the game's item pose stays and only the shared parts below run.
            hug.OwnPose = c.data.currentItem == null;
            if (hug.OwnPose)
            {
                Vector3 upperR = OpenDir(across, fwd, 1f, OPEN_ARM_FWD_DEG, OPEN_ARM_UP_DEG);
                Vector3 foreR = OpenDir(across, fwd, 1f, OPEN_FOREARM_FWD_DEG, OPEN_FOREARM_UP_DEG);
                Vector3 upperL = OpenDir(across, fwd, -1f, OPEN_ARM_FWD_DEG, OPEN_ARM_UP_DEG);
                Vector3 foreL = OpenDir(across, fwd, -1f, OPEN_FOREARM_FWD_DEG, OPEN_FOREARM_UP_DEG);
                Vector3 handR = OpenDir(across, fwd, 1f, OPEN_HAND_FWD_DEG, OPEN_HAND_UP_DEG);
                Vector3 handL = OpenDir(across, fwd, -1f, OPEN_HAND_FWD_DEG, OPEN_HAND_UP_DEG);
                float upperLen = OPEN_UPPER_M;
                float foreLen = OPEN_FORE_M;
                // Lengths come from the right arm and serve both arms.
                if (Body(c, BodypartType.Elbow_R, out Bodypart elbowR) && Body(c, BodypartType.Hand_R, out Bodypart wristR))
                {
                    float upperNow = Vector3.Distance(shoulderR, elbowR.transform.position);
                    float foreNow = Vector3.Distance(elbowR.transform.position, wristR.transform.position);
                    if (upperNow > 0.05f && foreNow > 0.05f)
                    {
                        upperLen = upperNow;
                        foreLen = foreNow;
                    }
                }
                Vector3 targetR = shoulderR + upperR * upperLen + foreR * foreLen;
                Vector3 targetL = shoulderL + upperL * upperLen + foreL * foreLen;
                // Bone posing only covers the open pose and fades out as CloseBlend rises; the
                // embrace relies on the IK targets alone.
                float open = hug.Blend * (1f - hug.CloseBlend);
                bool fingersPosed = false;
                if (open > 0f)
                {
                    if (hug.Arms == null)
                    {
                        hug.Arms = plugin.RestOf(c);
                    }
                    if (hug.Arms.Ok)
                    {
                        if (hug.Arms.Fingers && !hug.Arms.HandsMeasured)
                        {
                            hug.Arms.HandsMeasured = true;
                            string measured = MeasureHands(hug.Arms);
                            // The key holds whether a hand was unreadable, so each kind of result
                            // is logged once.
                            if (plugin._restNotes.Add("palms " + measured.Contains("not readable")))
                            {
                                plugin.Logger.LogInfo("[EVRODOR] open arms: palm side from the shape of the hand; for the record, the animated finger ends lie this far towards it:" + measured);
                            }
                        }
                        float palmAngle = OPEN_PALM_FWD_DEG * Mathf.Deg2Rad;
                        // cos 40 = 0.77 up and sin 40 = 0.64 forward.
                        Vector3 palmWant = Vector3.up * Mathf.Cos(palmAngle) + fwd * Mathf.Sin(palmAngle);
                        float swingR = PoseArm(hug.Arms, 0, upperR, foreR, handR, palmWant, open, out float bendR, out float rollR, out float wristRollR, out float offR);
                        float swingL = PoseArm(hug.Arms, 3, upperL, foreL, handL, palmWant, open, out float bendL, out float rollL, out float wristRollL, out float offL);
                        if (open >= 1f && plugin._restNotes.Add("swing"))
                        {
                            Vector3 look = c.data.lookDirection_Flat;
                            plugin.Logger.LogInfo("[EVRODOR] open arms: upper arms swung " + swingR.ToString("0") + " (right) and " + swingL.ToString("0")
                                + " (left) degrees out of the rest pose, elbows bent " + bendR.ToString("0") + " and " + bendL.ToString("0")
                                + ", palms rolled " + rollR.ToString("0") + " and " + rollL.ToString("0")
                                + " (of that at the wrist " + wristRollR.ToString("0") + " and " + wristRollL.ToString("0")
                                + "), palms end " + offR.ToString("0") + " and " + offL.ToString("0")
                                + " degrees off the wanted direction (-1 = no hand measured); arm " + (upperLen * 100f).ToString("0") + " + " + (foreLen * 100f).ToString("0")
                                + " cm; the body's front is " + (look.sqrMagnitude > 0.0001f ? Vector3.Angle(fwd, look).ToString("0") : "?") + " degrees off the look direction");
                        }
                        if (hug.Arms.Fingers)
                        {
                            PoseFingers(hug.Arms, HAND_CLOSED_PCT * 0.01f, open);
                            fingersPosed = true;
                        }
                    }
                }
                // When nothing posed the fingers this frame, any earlier finger pose is handed
                // back.
                if (!fingersPosed)
                {
                    ReleaseFingers(hug.Arms);
                }
                if (close > 0f)
                {
                    bool wide = hug.Side == 1 || hug.Side == 3;
                    Vector3 anchor = theirChest;
                    Vector3 toAnchor = toTarget;
                    Vector3 anchorSide = side;
                    // Outer-ring members reach around the member in front of them rather than the
                    // centre, when FrontOf finds one.
                    if (hug.Side >= RING_FIRST[1])
                    {
                        wide = true;
                        Character front = Hugs.TryGetValue(hug.Target, out Hug middle) && middle.Group ? FrontOf(middle, hug.Side) : null;
                        if (front != null && Chest(front, out Vector3 frontChest))
                        {
                            Vector3 toFront = frontChest - myChest;
                            toFront.y = 0f;
                            if (toFront.sqrMagnitude >= 0.0004f)
                            {
                                anchor = frontChest;
                                toAnchor = toFront.normalized;
                                anchorSide = Vector3.Cross(Vector3.up, toAnchor);
                            }
                        }
                    }
                    // For a plain front hug, 15 cm beyond the partner's chest along the line from
                    // me, hands 14 cm either side, the right 6 cm and the left 5 cm lower.
                    Vector3 back = anchor + toAnchor * ((wide ? GROUP_SIDE_BACK_CM : EMB_BACK_CM) * 0.01f) + hipOffset;
                    float spread = (wide ? GROUP_SIDE_SPREAD_CM : EMB_SIDE_CM) * 0.01f;
                    Vector3 embraceR = back + anchorSide * spread + Vector3.up * (EMB_RIGHT_UP_CM * 0.01f);
                    Vector3 embraceL = back - anchorSide * spread + Vector3.up * (EMB_LEFT_UP_CM * 0.01f);
                    if (lean != 0f && hug.Nested)
                    {
                        Quaternion tilt = Quaternion.AngleAxis(-lean, side);
                        Vector3 pivot = spine.transform.position;
                        embraceR = pivot + tilt * (embraceR - pivot);
                        embraceL = pivot + tilt * (embraceL - pivot);
                    }
                    // The targets slide from the open pose to the embrace as CloseBlend goes from
                    // 0 to 1.
                    targetR = Vector3.Lerp(targetR, embraceR, hug.CloseBlend);
                    targetL = Vector3.Lerp(targetL, embraceL, hug.CloseBlend);
                }
                refs.IKHandTargetRight.position = targetR;
                refs.IKHandTargetLeft.position = targetL;
                // Sep is the hand gap Feel aims for, with up to 0.5 m of slack while the embrace
                // is not yet closed.
                hug.Sep = Vector3.Distance(targetR, targetL) + 0.5f * (1f - hug.CloseBlend);
            }
            else
            {
                ReleaseFingers(hug.Arms);
            }
            if (close > 0f)
            {
                if (lean != 0f && spine != null)
                {
                    // The spine turns about the sideways axis; the head tilts about the line to
                    // the target and nods about the sideways axis.
                    spine.transform.RotateAround(spine.transform.position, side, lean);
                }
                if (Body(c, BodypartType.Head, out Bodypart head))
                {
                    float headTilt = EMB_TILT_DEG * close;
                    float headNod = EMB_NOD_DEG * close;
                    if (headTilt != 0f)
                    {
                        head.transform.RotateAround(head.transform.position, toTarget, headTilt);
                    }
                    if (headNod != 0f)
                    {
                        head.transform.RotateAround(head.transform.position, side, headNod);
                    }
                }
            }
            // Runs for every character with a running hug; Feel itself decides which forces apply
            // to remote characters.
            plugin.Feel(c, hug, toTarget);
        }
        catch (Exception ex)
        {
            Fail("ConfigureIK", ex);
        }
    }

    private static bool HangsOn(Character c, BodypartType part, Bodypart on)
    {
        return Body(c, part, out Bodypart p) && p.transform.IsChildOf(on.transform);
    }

    /// <summary>
    /// Applies forces while Blend is at least 0.5: a clasp spring between the hands for any
    /// character in its own pose, then, for the local player only, a body pull towards the partner
    /// or into the group place.
    /// </summary>
    private void Feel(Character c, Hug h, Vector3 toTarget)
    {
        if (h.Blend < 0.5f)
        {
            return;
        }
        if (h.OwnPose && CLASP_PCT > 0 && Body(c, BodypartType.Hand_L, out Bodypart handL) && Body(c, BodypartType.Hand_R, out Bodypart handR))
        {
            Vector3 gap = handR.Rig.position - handL.Rig.position;
            float dist = gap.magnitude;
            float over = dist - h.Sep;
            // Only a gap more than 3 cm over Sep pulls: 0.1 m over gives min(150 * 0.1, 50) = 15
            // m/s² on each hand, towards the other.
            if (over > 0.03f && dist > 0.001f)
            {
                Vector3 pull = gap / dist * (Mathf.Min(CLASP_K * over, CLASP_MAX) * CLASP_PCT * 0.01f);
                handL.AddForce(pull, ForceMode.Acceleration);
                handR.AddForce(-pull, ForceMode.Acceleration);
            }
        }
        if (!c.IsLocal || !h.Active || PULL_PCT <= 0 || h.Target == null)
        {
            return;
        }
        // A group centre stands still and lets the members move to it.
        if (h.Group)
        {
            return;
        }
        if (h.Close && h.Side >= 0 && h.Side < PLACES && Hugs.TryGetValue(h.Target, out Hug middle) && middle.Group)
        {
            if (!Chest(c, out Vector3 mine) || !Chest(h.Target, out Vector3 centre))
            {
                return;
            }
            // The wanted spot is the place's position around the centre's chest; a spring-damper
            // on the flat offset and relative hip velocity, clamped to HOLD_MAX, moves every
            // ragdoll part there.
            Vector3 offset = centre + PlaceDir(middle.Yaw, h.Side) * PlaceDist(h.Side) - mine;
            offset.y = 0f;
            Vector3 relVel = Vector3.zero;
            Character.CharacterRefs other = h.Target.refs;
            if (other != null && other.hip != null && other.hip.Rig != null)
            {
                relVel = c.refs.hip.Rig.linearVelocity - other.hip.Rig.linearVelocity;
            }
            relVel.y = 0f;
            Vector3 force = Vector3.ClampMagnitude(offset * HOLD_K - relVel * HOLD_DAMP, HOLD_MAX) * (PULL_PCT * 0.01f);
            if (force.sqrMagnitude < 1e-08f)
            {
                return;
            }
            List<Bodypart> groupParts = c.refs.ragdoll.partList;
            for (int i = 0; i < groupParts.Count; i++)
            {
                if (groupParts[i] != null)
                {
                    groupParts[i].AddForce(force, ForceMode.Acceleration);
                }
            }
            return;
        }
        float amount;
        if (h.Close)
        {
            float restDist = Mathf.Max(5, EMB_DIST_CM) * 0.01f;
            float closing = 0f;
            Character.CharacterRefs other = h.Target.refs;
            if (other != null && other.hip != null && other.hip.Rig != null)
            {
                // closing is positive while approaching, so it damps the spring.
                closing = Vector3.Dot(c.refs.hip.Rig.linearVelocity - other.hip.Rig.linearVelocity, toTarget);
            }
            // Dist 0.5 with no closing speed gives 25 * 0.14 = 3.5 m/s² towards the partner; below
            // 0.36 m the sign flips and pushes away.
            amount = Mathf.Clamp(HOLD_K * (h.Dist - restDist) - HOLD_DAMP * closing, -HOLD_MAX, HOLD_MAX) * PULL_PCT * 0.01f;
        }
        else
        {
            // Dist 0.75 gives far 0.5 and 3 m/s², or 6 once mutual; from 1 m on it is the full 6
            // (12).
            float far = Mathf.Clamp01((h.Dist - PULL_REST) / PULL_RANGE);
            amount = PULL_ACC * PULL_PCT * 0.01f * far * (Mutual(c, h) ? PULL_MUTUAL : 1f);
        }
        if (amount == 0f)
        {
            return;
        }
        Vector3 push = toTarget * amount;
        List<Bodypart> parts = c.refs.ragdoll.partList;
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i] != null)
            {
                parts[i].AddForce(push, ForceMode.Acceleration);
            }
        }
    }

    /// <summary>
    /// Hold-hands IK weights come first; for a running hug, the rig and arm constraint weights are
    /// raised to at least Blend and the hand-rotation weight fades from the game's value to 0.
    /// </summary>
    private static void HandleIKPostfix(CharacterAnimations __instance)
    {
        if (Holds.Count > 0)
        {
            HoldHandleIK(__instance);
        }
        try
        {
            Character c = Hugs.Count == 0 ? null : CharOf(__instance);
            if (!Running(c, out Hug hug))
            {
                return;
            }
            Character.CharacterRefs refs = c.refs;
            if (refs.ikRig == null || refs.ikLeft == null || refs.ikRight == null)
            {
                return;
            }
            // With an item the game's rotation weights are put back and the item pose is left
            // alone.
            if (c.data.currentItem != null)
            {
                if (hug.RotSaved)
                {
                    refs.ikLeft.data.targetRotationWeight = hug.RotL;
                    refs.ikRight.data.targetRotationWeight = hug.RotR;
                }
                return;
            }
            float blend = hug.Blend;
            refs.ikRig.weight = Mathf.Max(refs.ikRig.weight, blend);
            refs.ikLeft.weight = Mathf.Max(refs.ikLeft.weight, blend);
            refs.ikRight.weight = Mathf.Max(refs.ikRight.weight, blend);
            if (!hug.RotSaved)
            {
                hug.RotL = GameRot(c, refs.ikLeft);
                hug.RotR = GameRot(c, refs.ikRight);
                hug.RotSaved = true;
            }
            refs.ikLeft.data.targetRotationWeight = Mathf.Lerp(hug.RotL, 0f, blend);
            refs.ikRight.data.targetRotationWeight = Mathf.Lerp(hug.RotR, 0f, blend);
        }
        catch (Exception ex)
        {
            Fail("HandleIK", ex);
        }
    }

    /// <summary>
    /// While approaching, moves the animator's forward-lean float towards 0.4 with weight Blend *
    /// (1 - CloseBlend) * InverseLerp(1.4, 0.7, Dist); at Dist 1.05 that factor is 0.5.
    /// </summary>
    private static void AnimUpdatePostfix(CharacterAnimations __instance)
    {
        try
        {
            Character c = Hugs.Count == 0 ? null : CharOf(__instance);
            if (!Running(c, out Hug hug))
            {
                return;
            }
            int lean = POSE_LEAN_PCT;
            if (lean == 0)
            {
                return;
            }
            Animator animator = c.refs.animator;
            if (animator == null)
            {
                return;
            }
            // Whether the animator has the parameter is checked once per hug record.
            if (!hug.LeanChecked)
            {
                hug.LeanChecked = true;
                hug.HasLean = HasParam(animator, LEAN_HASH);
            }
            if (!hug.HasLean)
            {
                return;
            }
            float weight = hug.Blend * (1f - hug.CloseBlend) * Mathf.InverseLerp(LEAN_FAR, LEAN_NEAR, hug.Dist);
            if (weight <= 0f)
            {
                return;
            }
            animator.SetFloat(LEAN_HASH, Mathf.Lerp(animator.GetFloat(LEAN_HASH), lean * 0.01f, weight));
        }
        catch (Exception ex)
        {
            Fail("lean", ex);
        }
    }

    /// <summary>
    /// False when the parameter is missing or the parameter list throws.
    /// </summary>
    private static bool HasParam(Animator animator, int hash)
    {
        try
        {
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.nameHash == hash)
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Chest position from rigidbodies: midpoint of both shoulders, else the torso, else the hip;
    /// false when none is there.
    /// </summary>
    private static bool Chest(Character c, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (c == null || c.refs == null)
        {
            return false;
        }
        if (Part(c, BodypartType.Arm_L, out Vector3 left) && Part(c, BodypartType.Arm_R, out Vector3 right))
        {
            pos = (left + right) * 0.5f;
            return true;
        }
        if (Part(c, BodypartType.Torso, out pos))
        {
            return true;
        }
        if (c.refs.hip != null && c.refs.hip.Rig != null)
        {
            pos = c.refs.hip.Rig.position;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Looks up a body part that has a rigidbody; false otherwise.
    /// </summary>
    private static bool Body(Character c, BodypartType type, out Bodypart p)
    {
        p = null;
        CharacterRagdoll ragdoll = c.refs.ragdoll;
        return ragdoll != null && ragdoll.partDict != null && ragdoll.partDict.TryGetValue(type, out p) && p != null && p.Rig != null;
    }

    private static bool Part(Character c, BodypartType type, out Vector3 pos)
    {
        if (!Body(c, type, out Bodypart part))
        {
            pos = Vector3.zero;
            return false;
        }
        pos = part.Rig.position;
        return true;
    }

    private static string HandName(int hand)
    {
        return hand != 0 ? "left" : "right";
    }

    /// <summary>
    /// 0 when the character or its view is missing; in Hold.View 0 means a free hand.
    /// </summary>
    private static int ViewOf(Character c)
    {
        try
        {
            return c != null && c.refs != null && c.refs.view != null ? c.refs.view.ViewID : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Whether either hand holds someone.
    /// </summary>
    private static bool Linked(Hold h)
    {
        return h.View[0] != 0 || h.View[1] != 0;
    }

    /// <summary>
    /// Number of free hands, 0 to 2.
    /// </summary>
    private static int FreeHands(Hold h)
    {
        return (h.View[0] == 0 ? 1 : 0) + (h.View[1] == 0 ? 1 : 0);
    }

    /// <summary>
    /// Which of h's hands holds t: 0 right, 1 left, -1 none.
    /// </summary>
    private static int HandTo(Hold h, Character t)
    {
        int view = ViewOf(t);
        if (h == null || view == 0)
        {
            return -1;
        }
        if (h.View[0] == view)
        {
            return 0;
        }
        return h.View[1] == view ? 1 : -1;
    }

    /// <summary>
    /// Whether t's active hold has a hand on c, the check for a returned grip.
    /// </summary>
    private static bool HoldsMe(Character t, Character c)
    {
        return t != null && c != null && Holds.TryGetValue(t, out Hold hold) && hold.Active && HandTo(hold, c) >= 0;
    }

    /// <summary>
    /// 0 when t is on me's right side of the shoulder line, 1 on the left; 0 as well when body
    /// parts are missing.
    /// </summary>
    private static int SideOf(Character me, Character t)
    {
        if (!Part(me, BodypartType.Arm_L, out Vector3 left) || !Part(me, BodypartType.Arm_R, out Vector3 right) || !Chest(t, out Vector3 chest))
        {
            return 0;
        }
        Vector3 across = right - left;
        across.y = 0f;
        Vector3 toOther = chest - (left + right) * 0.5f;
        toOther.y = 0f;
        return Vector3.Dot(across, toOther) >= 0f ? 0 : 1;
    }

    private static int JoinHand(Character me, Hold mine, Character t, Hold th)
    {
        int side = SideOf(t, me);
        for (int i = 0; i < 2; i++)
        {
            int theirHand = i == 0 ? side : 1 - side;
            if (th != null && th.Active && th.View[theirHand] != 0)
            {
                continue;
            }
            int myHand = 1 - theirHand;
            if (mine == null || !mine.Active || mine.View[myHand] == 0)
            {
                return myHand;
            }
        }
        return -1;
    }

    private static bool CanHold(Character t)
    {
        if (Instance == null || Holds.Count == 0 || t == null)
        {
            return false;
        }
        Character me = Character.localCharacter;
        if (me == null || t == me || t.isBot || me.data == null || t.data == null || t.refs == null)
        {
            return false;
        }
        if (!Holds.TryGetValue(t, out Hold theirs) || !theirs.Active)
        {
            return false;
        }
        if ((!theirs.Offer && !Linked(theirs)) || FreeHands(theirs) == 0)
        {
            return false;
        }
        if (HandTo(theirs, me) >= 0)
        {
            return false;
        }
        if (me.data.currentItem != null || t.data.currentItem != null)
        {
            return false;
        }
        CharacterData data = t.data;
        if (data.dead || data.passedOut || data.fullyPassedOut || data.carrier != null)
        {
            return false;
        }
        if (t.refs.customization != null && t.refs.customization.isCannibalizable)
        {
            return false;
        }
        if (Holds.TryGetValue(me, out Hold mine) && mine.Active)
        {
            if (FreeHands(mine) == 0 || HandTo(mine, t) >= 0)
            {
                return false;
            }
        }
        if (JoinHand(me, mine, t, theirs) < 0)
        {
            return false;
        }
        return WhyNot(me) == null;
    }

    /// <summary>
    /// Toggles like /hug: a running hold stops; otherwise, with no item and nothing in WhyNot, any
    /// hug ends and the player takes a nearby held-out hand or holds out the right hand.
    /// </summary>
    private void HoldCommand()
    {
        Character me = Character.localCharacter;
        if (!PhotonNetwork.InRoom || me == null)
        {
            Logger.LogInfo("[EVRODOR] /holdhands: not in a lobby - nothing started");
            return;
        }
        if (Holds.TryGetValue(me, out Hold hold) && hold.Active)
        {
            StopHold(me, hold, "/holdhands typed again");
            return;
        }
        string why = WhyNot(me);
        if (why == null && me.data.currentItem != null)
        {
            why = "holding an item";
        }
        if (why != null)
        {
            Logger.LogInfo("[EVRODOR] /holdhands: not started - " + why);
            Note("You can't hold hands right now.");
            return;
        }
        if (Hugs.TryGetValue(me, out Hug hug) && hug.Active)
        {
            StopLocal(me, hug, "/holdhands typed");
        }
        Character other = PickHold(me);
        if (other != null)
        {
            StartHold(me, other, "/holdhands");
            return;
        }
        hold = NewHold(me);
        hold.Offer = true;
        SendHold(hold);
        Logger.LogInfo("[EVRODOR] hold hands: hand held out");
    }

    /// <summary>
    /// Resets a record only when it is inactive, so taking a second hand keeps the first.
    /// </summary>
    private static Hold NewHold(Character c)
    {
        if (!Holds.TryGetValue(c, out Hold hold))
        {
            hold = new Hold();
            Holds[c] = hold;
        }
        if (!hold.Active)
        {
            hold.Active = true;
            hold.Offer = false;
            hold.StartTime = Time.time;
            for (int i = 0; i < 2; i++)
            {
                hold.View[i] = 0;
                hold.Mutual[i] = false;
                hold.LostSince[i] = -1f;
            }
        }
        return hold;
    }

    /// <summary>
    /// Takes t's hand with the hand JoinHand picks, ends a running hug, and publishes the hold.
    /// </summary>
    private void StartHold(Character me, Character t, string how)
    {
        Holds.TryGetValue(me, out Hold mine);
        Holds.TryGetValue(t, out Hold theirs);
        int hand = JoinHand(me, mine != null && mine.Active ? mine : null, t, theirs);
        if (hand < 0)
        {
            Logger.LogInfo("[EVRODOR] hold hands: not started - no free pair of hands (his right in my left or the mirror)");
            Note("Both your hands are taken.");
            return;
        }
        if (Hugs.TryGetValue(me, out Hug hug) && hug.Active)
        {
            StopLocal(me, hug, "holding hands");
        }
        Hold hold = NewHold(me);
        Give(hold, hand, t);
        SendHold(hold);
        Logger.LogInfo("[EVRODOR] hold hands: my " + HandName(hand) + " hand -> " + NameOf(t) + " (" + how + ")");
    }

    /// <summary>
    /// Links one hand to t and clears the offer; the hold is not mutual until t holds back.
    /// </summary>
    private static void Give(Hold h, int hand, Character t)
    {
        h.View[hand] = ViewOf(t);
        h.With[hand] = t;
        h.Since[hand] = Time.time;
        h.Mutual[hand] = false;
        h.LostSince[hand] = -1f;
        h.Offer = false;
    }

    /// <summary>
    /// Answers a remote who took the local hand: if the local player is offering or already holding
    /// someone, fit and without item, the hand mirroring theirs takes them back, unless that hand
    /// is busy.
    /// </summary>
    private void TakeHold(Character from)
    {
        Character me = Character.localCharacter;
        if (me == null || from == null || !Holds.TryGetValue(me, out Hold hold) || !hold.Active || (!hold.Offer && !Linked(hold)))
        {
            return;
        }
        if (HandTo(hold, from) >= 0)
        {
            return;
        }
        if (WhyNot(me) != null || me.data.currentItem != null)
        {
            return;
        }
        int theirHand = Holds.TryGetValue(from, out Hold theirs) ? HandTo(theirs, me) : -1;
        if (theirHand < 0)
        {
            return;
        }
        int myHand = 1 - theirHand;
        if (hold.View[myHand] != 0)
        {
            Logger.LogInfo("[EVRODOR] hold hands: " + NameOf(from) + " reached for my " + HandName(myHand) + " hand with the " + HandName(theirHand) + ", but that hand holds already");
            return;
        }
        Give(hold, myHand, from);
        SendHold(hold);
        Logger.LogInfo("[EVRODOR] hold hands: my " + HandName(myHand) + " hand -> " + NameOf(from) + " (took my hand)");
    }

    private void EndMyHold(Character me, string why)
    {
        if (me != null && Holds.TryGetValue(me, out Hold hold) && hold.Active)
        {
            StopHold(me, hold, why);
        }
    }

    /// <summary>
    /// Frees both hands and publishes; With and Blend stay so TickHoldBlends can fade the pose out.
    /// </summary>
    private void StopHold(Character me, Hold h, string why)
    {
        h.Active = false;
        h.Offer = false;
        for (int i = 0; i < 2; i++)
        {
            h.View[i] = 0;
            h.Mutual[i] = false;
            h.LostSince[i] = -1f;
        }
        SendHold(h);
        Logger.LogInfo("[EVRODOR] hold hands end: " + why);
    }

    /// <summary>
    /// Frees one hand; the whole hold ends once no hand holds and no offer is up.
    /// </summary>
    private void DropHand(Hold h, int hand, string why)
    {
        string name = h.With[hand] != null ? NameOf(h.With[hand]) : "?";
        h.View[hand] = 0;
        h.Mutual[hand] = false;
        h.LostSince[hand] = -1f;
        Logger.LogInfo("[EVRODOR] hold hands: my " + HandName(hand) + " hand let go of " + name + " (" + why + ")");
        if (!Linked(h) && !h.Offer)
        {
            h.Active = false;
            Logger.LogInfo("[EVRODOR] hold hands end: no hand holds any more");
        }
        SendHold(h);
    }

    /// <summary>
    /// Publishes offer, right and left; null or inactive sends zeros. Identical values are skipped
    /// once a first send has succeeded, and the cache changes only after a successful send.
    /// </summary>
    private void SendHold(Hold h)
    {
        bool active = h != null && h.Active;
        int offer = active && h.Offer ? 1 : 0;
        int right = active ? h.View[0] : 0;
        int left = active ? h.View[1] : 0;
        if (_hhSent && offer == _hhO && right == _hhR && left == _hhL)
        {
            return;
        }
        try
        {
            if (PhotonNetwork.LocalPlayer == null)
            {
                return;
            }
            var props = new Hashtable();
            props.Add(PROP_HO, offer);
            props.Add(PROP_HR, right);
            props.Add(PROP_HL, left);
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            _hhO = offer;
            _hhR = right;
            _hhL = left;
            _hhSent = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[EVRODOR] could not set the hold hands property: " + ex.Message);
        }
    }

    /// <summary>
    /// Like PickWaiting but only among characters CanHold accepts, within 2 m, and with no
    /// exception for those outside the cone.
    /// </summary>
    private Character PickHold(Character me)
    {
        Vector3 head = me.Head;
        Vector3 look = me.data.lookDirection;
        float maxDist = Mathf.Max(50, HH_PICK_CM) * 0.01f;
        float bestScore = float.MaxValue;
        float nearest = NEAR_PICK;
        Character best = null;
        Character nearPick = null;
        foreach (KeyValuePair<Character, Hold> entry in Holds)
        {
            Character other = entry.Key;
            if (other == null || !CanHold(other) || !Chest(other, out Vector3 chest))
            {
                continue;
            }
            Vector3 toChest = chest - head;
            float dist = toChest.magnitude;
            if (dist > maxDist)
            {
                continue;
            }
            if (dist < nearest)
            {
                nearest = dist;
                nearPick = other;
            }
            float angle = Vector3.Angle(look, toChest);
            if (angle > PICK_ANGLE)
            {
                continue;
            }
            float score = angle + dist * 8f;
            if (score < bestScore)
            {
                bestScore = score;
                best = other;
            }
        }
        return best != null ? best : nearPick;
    }

    /// <summary>
    /// Ends the local hold on WhyNot, a new item, a jump after 0.5 s, or an offer left untaken for
    /// 15 s; then checks each holding hand separately.
    /// </summary>
    private void TickHoldLocal()
    {
        Character me = Character.localCharacter;
        if (me == null || !Holds.TryGetValue(me, out Hold hold) || !hold.Active)
        {
            if (me == null && (_hhO != 0 || _hhR != 0 || _hhL != 0))
            {
                SendHold(null);
            }
            return;
        }
        string why = WhyNot(me);
        if (why == null && me.data.currentItem != null)
        {
            why = "took an item";
        }
        if (why == null && Time.time - hold.StartTime > 0.5f && me.input != null && me.input.jumpWasPressed)
        {
            why = "jump";
        }
        if (why == null && hold.Offer && !Linked(hold) && Time.time - hold.StartTime > Mathf.Max(1, HH_OFFER_SECONDS))
        {
            why = "nobody took the hand (" + HH_OFFER_SECONDS + " s)";
        }
        if (why != null)
        {
            StopHold(me, hold, why);
            return;
        }
        // The loop stops early once DropHand has made the hold inactive.
        for (int hand = 0; hand < 2 && hold.Active; hand++)
        {
            if (hold.View[hand] == 0)
            {
                continue;
            }
            Character other = hold.With[hand];
            string drop = null;
            if (other == null)
            {
                drop = "the other scout is gone";
            }
            else if (other.data == null || other.data.dead)
            {
                drop = "the other scout died";
            }
            else if (Chest(me, out Vector3 mine) && Chest(other, out Vector3 theirs) && Vector3.Distance(mine, theirs) > Mathf.Max(100, HH_BREAK_CM) * 0.01f)
            {
                drop = "warped far away (" + Vector3.Distance(mine, theirs).ToString("0.0") + " m)";
            }
            else if (HoldsMe(other, me))
            {
                if (!hold.Mutual[hand])
                {
                    hold.Mutual[hand] = true;
                    Logger.LogInfo("[EVRODOR] hold hands: " + NameOf(other) + " holds my " + HandName(hand) + " hand now");
                }
                hold.LostSince[hand] = -1f;
            }
            else if (hold.Mutual[hand])
            {
                if (hold.LostSince[hand] < 0f)
                {
                    hold.LostSince[hand] = Time.time;
                }
                else if (Time.time - hold.LostSince[hand] > HH_LET_GO)
                {
                    drop = "the other scout let go";
                }
            }
            else if (Time.time - hold.Since[hand] > HH_ANSWER)
            {
                drop = "the other scout did not take the hand";
            }
            if (drop != null)
            {
                DropHand(hold, hand, drop);
            }
        }
    }

    /// <summary>
    /// Copies remote hold properties into Holds. A dead player or all-zero values make the record
    /// inactive. A changed or stale view ID is resolved again and checked like a hug target; a
    /// partner that is the local player triggers TakeHold.
    /// </summary>
    private void ScanHolds()
    {
        List<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (c == null || c.IsLocal || c.isBot || c.refs == null || c.refs.view == null)
            {
                continue;
            }
            Photon.Realtime.Player owner = c.refs.view.Owner;
            if (owner == null)
            {
                continue;
            }
            int offer = 0;
            int right = 0;
            int left = 0;
            if (owner.CustomProperties != null)
            {
                if (owner.CustomProperties.TryGetValue(PROP_HO, out object raw) && raw is int offerRaw)
                {
                    offer = offerRaw;
                }
                if (owner.CustomProperties.TryGetValue(PROP_HR, out raw) && raw is int rightRaw)
                {
                    right = rightRaw;
                }
                if (owner.CustomProperties.TryGetValue(PROP_HL, out raw) && raw is int leftRaw)
                {
                    left = leftRaw;
                }
            }
            Holds.TryGetValue(c, out Hold hold);
            if (c.data == null || c.data.dead || (offer == 0 && right == 0 && left == 0))
            {
                if (hold != null && hold.Active)
                {
                    hold.Active = false;
                    hold.Offer = false;
                    hold.View[0] = 0;
                    hold.View[1] = 0;
                    Logger.LogInfo("[EVRODOR] " + NameOf(c) + " stopped holding hands");
                }
                continue;
            }
            if (hold == null)
            {
                hold = new Hold();
                Holds[c] = hold;
            }
            if (!hold.Active)
            {
                hold.Active = true;
                hold.StartTime = Time.time;
                hold.View[0] = 0;
                hold.View[1] = 0;
            }
            bool offering = offer != 0;
            if (offering && !hold.Offer)
            {
                Logger.LogInfo("[EVRODOR] " + NameOf(c) + " holds out a hand");
            }
            hold.Offer = offering;
            int[] views = new int[] { right, left };
            for (int hand = 0; hand < 2; hand++)
            {
                bool changed = hold.View[hand] != views[hand];
                hold.View[hand] = views[hand];
                if (views[hand] == 0)
                {
                    continue;
                }
                // An unchanged view whose resolved character still matches needs no new lookup.
                if (!changed && hold.With[hand] != null && ViewOf(hold.With[hand]) == views[hand])
                {
                    continue;
                }
                Character with = FindByView(views[hand]);
                if (with != null && (with == c || with.data == null || with.data.dead || !Chest(c, out Vector3 from) || !Chest(with, out Vector3 to) || Vector3.Distance(from, to) > REMOTE_MAX))
                {
                    with = null;
                }
                hold.With[hand] = with;
                // Since restarts only when the view ID itself changed.
                if (changed)
                {
                    hold.Since[hand] = Time.time;
                }
                if (with == null)
                {
                    continue;
                }
                Logger.LogInfo("[EVRODOR] " + NameOf(c) + " takes " + NameOf(with) + " by the " + HandName(hand) + " hand");
                if (with.IsLocal)
                {
                    TakeHold(c);
                }
            }
        }
    }

    /// <summary>
    /// Marks a collision pair as seen for every mutual hand hold; it runs before TickPairs, which
    /// would otherwise release it as unseen.
    /// </summary>
    private void TickHoldPairs()
    {
        if (Holds.Count == 0)
        {
            return;
        }
        int frame = Time.frameCount;
        foreach (KeyValuePair<Character, Hold> entry in Holds)
        {
            Character c = entry.Key;
            Hold hold = entry.Value;
            if (c == null || !hold.Active)
            {
                continue;
            }
            for (int hand = 0; hand < 2; hand++)
            {
                Character other = hold.View[hand] != 0 ? hold.With[hand] : null;
                if (other == null || !HoldsMe(other, c))
                {
                    continue;
                }
                Pair pair = FindPair(c, other);
                if (pair == null)
                {
                    pair = Engage(c, other, "hand hold");
                }
                if (pair != null)
                {
                    pair.Close = true;
                    pair.Seen = frame;
                }
            }
        }
    }

    /// <summary>
    /// Per-hand blends move towards 1 while holding and towards 0 otherwise; a hand's partner is
    /// forgotten once faded. The record is removed and IK restored once it is inactive and all
    /// three blends are 0.
    /// </summary>
    private void TickHoldBlends(float dt)
    {
        if (Holds.Count == 0)
        {
            return;
        }
        _holdKeys.Clear();
        foreach (KeyValuePair<Character, Hold> entry in Holds)
        {
            _holdKeys.Add(entry.Key);
        }
        for (int i = 0; i < _holdKeys.Count; i++)
        {
            Character c = _holdKeys[i];
            Hold hold = Holds[c];
            if (c == null)
            {
                Holds.Remove(c);
                continue;
            }
            for (int hand = 0; hand < 2; hand++)
            {
                bool holding = hold.Active && hold.View[hand] != 0 && hold.With[hand] != null;
                hold.Blend[hand] = Mathf.MoveTowards(hold.Blend[hand], holding ? 1f : 0f, dt / BLEND_SECONDS);
                if (!holding && hold.Blend[hand] <= 0f)
                {
                    hold.With[hand] = null;
                }
            }
            hold.OfferBlend = Mathf.MoveTowards(hold.OfferBlend, hold.Active && hold.Offer && !Linked(hold) ? 1f : 0f, dt / BLEND_SECONDS);
            if (!hold.Active && hold.Blend[0] <= 0f && hold.Blend[1] <= 0f && hold.OfferBlend <= 0f)
            {
                RestoreHold(c, hold);
                Holds.Remove(c);
            }
        }
    }

    private static void RestoreHold(Character c, Hold h)
    {
        try
        {
            ReleaseFingers(h.Arms);
        }
        catch
        {
        }
        try
        {
            if (!h.RotSaved || c.refs == null)
            {
                return;
            }
            if (c.refs.ikLeft != null)
            {
                c.refs.ikLeft.data.targetRotationWeight = h.RotL;
            }
            if (c.refs.ikRight != null)
            {
                c.refs.ikRight.data.targetRotationWeight = h.RotR;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Meeting point for one hand: midway between my shoulder on that side and the partner's
    /// holding shoulder (or their nearer shoulder), lowered and moved 8 cm forward. Shoulders 0.8 m
    /// apart give drop = sqrt(0.57² - 0.4²) = 0.41 m; 0.4 m apart would give 0.53, capped to 0.52.
    /// inward is the flat direction to their chest.
    /// </summary>
    private static bool GripPoint(Character c, int hand, Character t, out Vector3 grip, out Vector3 inward)
    {
        grip = inward = Vector3.zero;
        if (!Part(c, hand == 0 ? BodypartType.Arm_R : BodypartType.Arm_L, out Vector3 myShoulder) || !Chest(c, out Vector3 myChest) || !Chest(t, out Vector3 theirChest))
        {
            return false;
        }
        int theirHand = Holds.TryGetValue(t, out Hold theirs) && theirs.Active ? HandTo(theirs, c) : -1;
        Vector3 theirShoulder;
        if (theirHand >= 0)
        {
            if (!Part(t, theirHand == 0 ? BodypartType.Arm_R : BodypartType.Arm_L, out theirShoulder))
            {
                theirShoulder = theirChest;
            }
        }
        else if (Part(t, BodypartType.Arm_L, out Vector3 theirLeft) && Part(t, BodypartType.Arm_R, out Vector3 theirRight))
        {
            theirShoulder = (theirLeft - myShoulder).sqrMagnitude < (theirRight - myShoulder).sqrMagnitude ? theirLeft : theirRight;
        }
        else
        {
            theirShoulder = theirChest;
        }
        inward = theirChest - myChest;
        inward.y = 0f;
        if (inward.sqrMagnitude < 1e-06f)
        {
            return false;
        }
        inward.Normalize();
        Vector3 fwd = Vector3.Cross(inward, Vector3.up);
        if (Part(c, BodypartType.Arm_L, out Vector3 myLeft) && Part(c, BodypartType.Arm_R, out Vector3 myRight))
        {
            Vector3 front = Vector3.Cross(myRight - myLeft, Vector3.up);
            front.y = 0f;
            // Cross(inward, up) has no fixed sign relative to my body, so it is flipped to match
            // my front.
            if (Vector3.Dot(fwd, front) < 0f)
            {
                fwd = -fwd;
            }
        }
        Vector3 span = theirShoulder - myShoulder;
        span.y = 0f;
        float half = span.magnitude * 0.5f;
        float drop = Mathf.Min(HH_DROP_CM * 0.01f, Mathf.Sqrt(Mathf.Max(0f, HH_REACH_M * HH_REACH_M - half * half)));
        grip = (myShoulder + theirShoulder) * 0.5f + Vector3.down * drop + fwd * (HH_FWD_CM * 0.01f);
        return true;
    }

    /// <summary>
    /// Two-bone solve by the law of cosines: reach is clamped to what the arm can span, along is
    /// the elbow's distance along the shoulder-target line, height its offset towards the pole. lu
    /// 0.39, lf 0.21, dist 0.5 give along 0.358 and height 0.155; beyond reach the arm points
    /// straight.
    /// </summary>
    private static void TwoBone(Vector3 s, Vector3 t, float lu, float lf, Vector3 pole, out Vector3 upper, out Vector3 fore)
    {
        Vector3 toTarget = t - s;
        float dist = toTarget.magnitude;
        if (dist < 0.0001f)
        {
            upper = fore = Vector3.down;
            return;
        }
        Vector3 dir = toTarget / dist;
        float reach = Mathf.Clamp(dist, Mathf.Abs(lu - lf) + 0.01f, lu + lf - 0.001f);
        float along = (lu * lu - lf * lf + reach * reach) / (2f * reach);
        float height = Mathf.Sqrt(Mathf.Max(0f, lu * lu - along * along));
        // The pole projected off the line gives the bend direction, falling back to down, then
        // forward, when it is parallel.
        Vector3 bendDir = Vector3.ProjectOnPlane(pole, dir);
        if (bendDir.sqrMagnitude < 1e-06f)
        {
            bendDir = Vector3.ProjectOnPlane(Vector3.down, dir);
        }
        if (bendDir.sqrMagnitude < 1e-06f)
        {
            bendDir = Vector3.ProjectOnPlane(Vector3.forward, dir);
        }
        bendDir.Normalize();
        Vector3 elbow = s + dir * along + bendDir * height;
        upper = (elbow - s).normalized;
        fore = (s + dir * reach - elbow).normalized;
    }

    /// <summary>
    /// One-hand version of PoseFingers over that hand's bone range, so one hand can grip while the
    /// other stays animated.
    /// </summary>
    private static void PoseHandFingers(ArmRest rest, int hand, float closed, float w)
    {
        if (rest == null || !rest.Fingers || rest.FHas == null)
        {
            return;
        }
        int from = hand == 0 ? 0 : rest.FSplit;
        int to = hand == 0 ? rest.FSplit : rest.FBone.Count;
        for (int i = from; i < to; i++)
        {
            Transform bone = rest.FBone[i];
            if (bone == null)
            {
                continue;
            }
            Quaternion now = bone.localRotation;
            if (!rest.FHas[i] || now != rest.FLast[i])
            {
                rest.FBase[i] = now;
            }
            bone.localRotation = rest.FRest[i];
        }
        if (closed > 0f && HandFrame(rest, hand, out Vector3 along, out Vector3 palm))
        {
            Vector3 axis = Vector3.Cross(along, palm);
            if (axis.sqrMagnitude > 1e-06f)
            {
                axis.Normalize();
                for (int i = 0; i < rest.F.Count; i++)
                {
                    Finger finger = rest.F[i];
                    if (finger.Hand != hand || finger.Thumb)
                    {
                        continue;
                    }
                    for (int j = 0; j < finger.Count; j++)
                    {
                        Transform bone = rest.FBone[finger.First + j];
                        if (bone != null)
                        {
                            bone.rotation = Quaternion.AngleAxis(CURL_DEG[j] * closed, axis) * bone.rotation;
                        }
                    }
                }
            }
        }
        for (int i = from; i < to; i++)
        {
            Transform bone = rest.FBone[i];
            if (bone == null)
            {
                continue;
            }
            Quaternion pose = w < 1f ? Quaternion.Slerp(rest.FBase[i], bone.localRotation, w) : bone.localRotation;
            bone.localRotation = pose;
            rest.FLast[i] = pose;
            rest.FHas[i] = true;
        }
    }

    /// <summary>
    /// One-hand version of ReleaseFingers over that hand's bone range.
    /// </summary>
    private static void ReleaseHandFingers(ArmRest rest, int hand)
    {
        if (rest == null || !rest.Fingers || rest.FHas == null)
        {
            return;
        }
        int from = hand == 0 ? 0 : rest.FSplit;
        int to = hand == 0 ? rest.FSplit : rest.FHas.Length;
        for (int i = from; i < to; i++)
        {
            if (!rest.FHas[i])
            {
                continue;
            }
            rest.FHas[i] = false;
            Transform bone = rest.FBone[i];
            if (bone != null && bone.localRotation == rest.FLast[i])
            {
                bone.localRotation = rest.FBase[i];
            }
        }
    }

    /// <summary>
    /// Hold pose, run from the ConfigureIK postfix but skipped while a hug is running. Each holding
    /// hand moves its IK target to the grip point, is posed through TwoBone and PoseArm with the
    /// palm turned towards the partner, and curls its fingers; an unheld right hand shows the
    /// held-out pose.
    /// </summary>
    private static void HoldIK(CharacterAnimations anim)
    {
        try
        {
            Character c = CharOf(anim);
            if (c == null || !Holds.TryGetValue(c, out Hold hold) || c.refs == null || c.data == null)
            {
                return;
            }
            if (hold.Blend[0] <= 0f && hold.Blend[1] <= 0f && hold.OfferBlend <= 0f)
            {
                return;
            }
            if (Running(c, out Hug _))
            {
                return;
            }
            Character.CharacterRefs refs = c.refs;
            if (refs.IKHandTargetLeft == null || refs.IKHandTargetRight == null || refs.hip == null || refs.hip.Rig == null)
            {
                return;
            }
            if (c.data.currentItem != null)
            {
                ReleaseFingers(hold.Arms);
                return;
            }
            if (!Body(c, BodypartType.Arm_L, out Bodypart armL) || !Body(c, BodypartType.Arm_R, out Bodypart armR))
            {
                return;
            }
            Vector3 shoulderL = armL.transform.position;
            Vector3 shoulderR = armR.transform.position;
            Vector3 across = shoulderR - shoulderL;
            across.y = 0f;
            if (across.sqrMagnitude < 0.0001f)
            {
                return;
            }
            across.Normalize();
            Vector3 fwd = Vector3.Cross(across, Vector3.up);
            Vector3 hipOffset = refs.hip.transform.position - refs.hip.Rig.position;
            Plugin plugin = Instance;
            if (hold.Arms == null)
            {
                hold.Arms = plugin.RestOf(c);
            }
            ArmRest arms = hold.Arms;
            if (arms.Ok && arms.Fingers && !arms.HandsMeasured)
            {
                arms.HandsMeasured = true;
                string measured = MeasureHands(arms);
                if (plugin._restNotes.Add("palms " + measured.Contains("not readable")))
                {
                    plugin.Logger.LogInfo("[EVRODOR] open arms: palm side from the shape of the hand; for the record, the animated finger ends lie this far towards it:" + measured);
                }
            }
            float upperLen = OPEN_UPPER_M;
            float foreLen = OPEN_FORE_M;
            if (Body(c, BodypartType.Elbow_R, out Bodypart elbowR) && Body(c, BodypartType.Hand_R, out Bodypart wristR))
            {
                float upperNow = Vector3.Distance(shoulderR, elbowR.transform.position);
                float foreNow = Vector3.Distance(elbowR.transform.position, wristR.transform.position);
                if (upperNow > 0.05f && foreNow > 0.05f)
                {
                    upperLen = upperNow;
                    foreLen = foreNow;
                }
            }
            for (int hand = 0; hand < 2; hand++)
            {
                float blend = hold.Blend[hand];
                Character other = hold.With[hand];
                if (blend <= 0f || other == null || !GripPoint(c, hand, other, out Vector3 grip, out Vector3 inward))
                {
                    // The right hand's fingers stay posed while the offer pose still uses them.
                    if (hand != 0 || hold.OfferBlend <= 0f)
                    {
                        ReleaseHandFingers(arms, hand);
                    }
                    continue;
                }
                Vector3 target = grip + hipOffset;
                Transform ikTarget = hand == 0 ? refs.IKHandTargetRight : refs.IKHandTargetLeft;
                ikTarget.position = Vector3.Lerp(ikTarget.position, target, blend);
                if (!arms.Ok)
                {
                    continue;
                }
                Vector3 shoulder = hand == 0 ? shoulderR : shoulderL;
                // The pole lies behind the body and away from the partner, so the elbow bends back
                // and outwards.
                Vector3 pole = -fwd - inward * 0.6f;
                TwoBone(shoulder, target, upperLen, foreLen, pole, out Vector3 upper, out Vector3 fore);
                // The hand points along the forearm, tipped slightly forward.
                Vector3 handDir = (fore + fwd * 0.2f).normalized;
                float swing = PoseArm(arms, hand == 0 ? 0 : 3, upper, fore, handDir, inward, blend, out float bend, out float roll, out float wrist, out float palmOff);
                if (blend >= 1f && plugin._restNotes.Add("hold pose"))
                {
                    plugin.Logger.LogInfo("[EVRODOR] hold hands pose: upper arm swung " + swing.ToString("0") + " degrees out of the rest pose, elbow bent " + bend.ToString("0")
                        + ", palm rolled " + roll.ToString("0") + " (wrist " + wrist.ToString("0") + "), palm ends " + palmOff.ToString("0")
                        + " degrees off facing the other scout (-1 = no hand measured); arm " + (upperLen * 100f).ToString("0") + " + " + (foreLen * 100f).ToString("0")
                        + " cm; meeting point " + (Vector3.Distance(shoulder, target) * 100f).ToString("0") + " cm from the shoulder");
                }
                if (arms.Fingers)
                {
                    PoseHandFingers(arms, hand, HH_GRIP_PCT * 0.01f, blend);
                }
            }
            if (hold.OfferBlend > 0f && hold.Blend[0] <= 0f)
            {
                Vector3 offerUpper = OpenDir(across, fwd, 1f, HH_OFFER_ARM_FWD_DEG, HH_OFFER_ARM_UP_DEG);
                Vector3 offerFore = OpenDir(across, fwd, 1f, HH_OFFER_FORE_FWD_DEG, HH_OFFER_FORE_UP_DEG);
                refs.IKHandTargetRight.position = Vector3.Lerp(refs.IKHandTargetRight.position, shoulderR + offerUpper * upperLen + offerFore * foreLen, hold.OfferBlend);
                if (arms.Ok)
                {
                    float palmAngle = HH_OFFER_PALM_DEG * Mathf.Deg2Rad;
                    Vector3 palmWant = Vector3.up * Mathf.Cos(palmAngle) + fwd * Mathf.Sin(palmAngle);
                    PoseArm(arms, 0, offerUpper, offerFore, offerFore, palmWant, hold.OfferBlend, out _, out _, out _, out _);
                    if (arms.Fingers)
                    {
                        PoseHandFingers(arms, 0, HAND_CLOSED_PCT * 0.01f, hold.OfferBlend);
                    }
                }
            }
            HoldFeel(c, hold);
        }
        catch (Exception ex)
        {
            Fail("hold hands pose", ex);
        }
    }

    /// <summary>
    /// Forces for holding hands: every mutual holding hand, on any client, is pulled to its grip
    /// point with min(120 * d, 40). For the local player the chest is pulled in beyond 0.8 m or
    /// pushed out below 0.68 m; the sum is clamped to 60 and scaled by ragdoll control.
    /// </summary>
    private static void HoldFeel(Character c, Hold h)
    {
        bool hasChest = Chest(c, out Vector3 myChest);
        Vector3 myVel = Vector3.zero;
        if (c.refs.hip != null && c.refs.hip.Rig != null)
        {
            myVel = c.refs.hip.Rig.linearVelocity;
        }
        Vector3 pull = Vector3.zero;
        for (int hand = 0; hand < 2; hand++)
        {
            Character other = h.With[hand];
            if (other == null || h.Blend[hand] < 0.5f || h.View[hand] == 0 || !HoldsMe(other, c) || !GripPoint(c, hand, other, out Vector3 grip, out _))
            {
                continue;
            }
            if (Body(c, hand == 0 ? BodypartType.Hand_R : BodypartType.Hand_L, out Bodypart handPart))
            {
                Vector3 toGrip = grip - handPart.Rig.position;
                float gripDist = toGrip.magnitude;
                if (gripDist > 0.03f)
                {
                    handPart.AddForce(toGrip / gripDist * Mathf.Min(HH_HAND_K * gripDist, HH_HAND_MAX), ForceMode.Acceleration);
                }
            }
            if (!c.IsLocal || !hasChest || !Chest(other, out Vector3 theirChest))
            {
                continue;
            }
            Vector3 flat = theirChest - myChest;
            flat.y = 0f;
            float gap = flat.magnitude;
            if (gap < 0.01f)
            {
                continue;
            }
            Vector3 dir = flat / gap;
            Vector3 theirVel = Vector3.zero;
            if (other.refs != null && other.refs.hip != null && other.refs.hip.Rig != null)
            {
                theirVel = other.refs.hip.Rig.linearVelocity;
            }
            float closing = Vector3.Dot(myVel - theirVel, dir);
            float amount = 0f;
            // Movement input over 0.2 in size counts as moving and lowers the pull cap to 12.
            bool moving = c.input != null && c.input.movementInput.sqrMagnitude > 0.04f;
            float holdDist = HH_DIST_CM * 0.01f;
            if (gap > holdDist)
            {
                // At 1.0 m apart with no closing speed: 60 * 0.2 = 12 m/s²; at 1.2 m, 24, or 12
                // while moving.
                amount = Mathf.Clamp(HH_K * (gap - holdDist) - HH_DAMP * closing, 0f, moving ? HH_MAX_MOVING : HH_MAX);
            }
            else if (gap < SEPARATE)
            {
                amount = -Mathf.Min(HH_K * (SEPARATE - gap), 30f);
            }
            pull += dir * amount;
        }
        if (pull.sqrMagnitude < 1e-08f)
        {
            return;
        }
        pull = Vector3.ClampMagnitude(pull, HH_MAX);
        pull *= Mathf.Clamp01(c.data.currentRagdollControll);
        List<Bodypart> parts = c.refs.ragdoll.partList;
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i] != null)
            {
                parts[i].AddForce(pull, ForceMode.Acceleration);
            }
        }
    }

    /// <summary>
    /// Raises rig and arm weights for the holding hands; the right side also counts the offer
    /// blend. If the rig was off, arm weights are set directly so an unused arm stays unweighted.
    /// Hand-rotation weights fade from the game's values to 0.
    /// </summary>
    private static void HoldHandleIK(CharacterAnimations anim)
    {
        try
        {
            Character c = CharOf(anim);
            if (c == null || !Holds.TryGetValue(c, out Hold hold) || c.refs == null || c.data == null)
            {
                return;
            }
            float right = Mathf.Max(hold.Blend[0], hold.OfferBlend);
            float left = hold.Blend[1];
            if (right <= 0f && left <= 0f)
            {
                return;
            }
            if (Running(c, out Hug _))
            {
                return;
            }
            Character.CharacterRefs refs = c.refs;
            if (refs.ikRig == null || refs.ikLeft == null || refs.ikRight == null)
            {
                return;
            }
            if (c.data.currentItem != null)
            {
                if (hold.RotSaved)
                {
                    refs.ikLeft.data.targetRotationWeight = hold.RotL;
                    refs.ikRight.data.targetRotationWeight = hold.RotR;
                }
                return;
            }
            bool rigOn = refs.ikRig.weight > 0f;
            refs.ikRig.weight = Mathf.Max(refs.ikRig.weight, Mathf.Max(right, left));
            if (rigOn)
            {
                refs.ikRight.weight = Mathf.Max(refs.ikRight.weight, right);
                refs.ikLeft.weight = Mathf.Max(refs.ikLeft.weight, left);
            }
            else
            {
                refs.ikRight.weight = right;
                refs.ikLeft.weight = left;
            }
            if (!hold.RotSaved)
            {
                hold.RotL = GameRot(c, refs.ikLeft);
                hold.RotR = GameRot(c, refs.ikRight);
                hold.RotSaved = true;
            }
            refs.ikLeft.data.targetRotationWeight = Mathf.Lerp(hold.RotL, 0f, left);
            refs.ikRight.data.targetRotationWeight = Mathf.Lerp(hold.RotR, 0f, right);
        }
        catch (Exception ex)
        {
            Fail("hold hands IK", ex);
        }
    }

    /// <summary>
    /// The owner's nickname with everything between &lt; and &gt; removed; "?" when unknown.
    /// </summary>
    private static string NameOf(Character c)
    {
        string name;
        try
        {
            string raw = c.refs.view.Owner.NickName ?? "?";
            var plain = new StringBuilder(raw.Length);
            bool inTag = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (ch == '<')
                {
                    inTag = true;
                }
                else if (ch == '>')
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    plain.Append(ch);
                }
            }
            name = plain.ToString();
        }
        catch
        {
            name = "?";
        }
        return name;
    }

    /// <summary>
    /// Logs at most five errors per session and says so on the fifth.
    /// </summary>
    private static void Fail(string where, Exception e)
    {
        if (_errors >= 5 || Instance == null)
        {
            return;
        }
        _errors++;
        Instance.Logger.LogError("[EVRODOR] " + where + ": " + e.GetType().Name + " - " + e.Message + (_errors == 5 ? " (further errors are not logged)" : ""));
    }

    /// <summary>
    /// Hug state of one character. Target, Offer and Group give the mode, Blend and CloseBlend the
    /// pose weights, Side the own place, Members the place table of a centre.
    /// </summary>
    private sealed class Hug
    {
        public Character Target;
        public bool Offer;
        public bool Active;
        public float Blend;
        public bool Close;
        public float CloseBlend;
        public float StartTime;
        public bool OwnPose;
        /// <summary>
        /// Hand gap the clasp spring aims for, written each frame in ConfigureIKPostfix.
        /// </summary>
        public float Sep;
        /// <summary>
        /// The game's rotation weights saved on first use, for Restore.
        /// </summary>
        public bool RotSaved;
        public float RotL;
        public float RotR;
        public bool LeanChecked;
        public bool HasLean;
        public bool NestChecked;
        public bool Nested;
        public bool WasMutual;
        public float MutualSince;
        public ArmRest Arms;
        public bool Group;
        public int Yaw;
        public float GroupStart;
        public int MemberCount;
        public int SeenMembers;
        /// <summary>
        /// 999 until a real chest distance is measured.
        /// </summary>
        public float Dist = 999f;
        /// <summary>
        /// Indexed by place; filled only on a group centre's record.
        /// </summary>
        public readonly Character[] Members = new Character[PLACES];
        public int Side = -1;
        /// <summary>
        /// Place this hugger asked to stand behind, kept for choosing again.
        /// </summary>
        public int Behind = -1;
    }

    /// <summary>
    /// Two characters whose colliders ignore each other. Seen is the last frame the pair was
    /// wanted, ReleaseBy the deadline once it is not.
    /// </summary>
    private sealed class Pair
    {
        public Character A;
        public Character B;
        public Collider[] CA;
        public Collider[] CB;
        public bool Close;
        public int Seen;
        public float ReleaseBy;
        public string What = "embrace";
    }

    /// <summary>
    /// Bind-pose data for one character's arms and fingers: Bone and Rest follow ARM_PARTS order,
    /// and FBone, FRest and the F arrays form one flat per-bone list split at FSplit between the
    /// hands.
    /// </summary>
    private sealed class ArmRest
    {
        public bool Ok;
        public bool Fingers;
        /// <summary>
        /// Created by ReadFingers with one entry per finger bone; base, last written rotation and
        /// whether one was written.
        /// </summary>
        public Quaternion[] FBase;
        public Quaternion[] FLast;
        public bool[] FHas;
        public int FSplit;
        public bool HandsMeasured;
        public readonly Transform[] Bone = new Transform[6];
        public readonly Quaternion[] Rest = new Quaternion[6];
        public readonly List<Finger> F = new List<Finger>();
        public readonly List<Transform> FBone = new List<Transform>();
        public readonly List<Quaternion> FRest = new List<Quaternion>();
        public readonly Transform[] IndexRoot = new Transform[2];
        public readonly Transform[] PinkyRoot = new Transform[2];
        public readonly Transform[] IndexEnd = new Transform[2];
        public readonly Transform[] PinkyEnd = new Transform[2];
        public readonly bool[] HandOk = new bool[2];
        public readonly Vector3[] LAlong = new Vector3[2];
        public readonly Vector3[] LPalm = new Vector3[2];
    }

    /// <summary>
    /// One finger chain: First indexes FBone, Count is 1 to 3, Tip is the child after the last
    /// joint or null.
    /// </summary>
    private sealed class Finger
    {
        public int Hand;
        public bool Thumb;
        public int First;
        public int Count;
        public Transform Tip;
    }

    /// <summary>
    /// Hold state of one character; each two-element array is indexed 0 right hand, 1 left hand.
    /// View 0 means a free hand, With the resolved partner, LostSince -1 while not lost.
    /// </summary>
    private sealed class Hold
    {
        public bool Active;
        public bool Offer;
        public float OfferBlend;
        public float StartTime;
        public ArmRest Arms;
        public bool RotSaved;
        public float RotL;
        public float RotR;
        public readonly int[] View = new int[2];
        public readonly Character[] With = new Character[2];
        public readonly float[] Since = new float[2];
        public readonly bool[] Mutual = new bool[2];
        public readonly float[] LostSince = new float[] { -1f, -1f };
        public readonly float[] Blend = new float[2];
    }
}
