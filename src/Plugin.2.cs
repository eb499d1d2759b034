using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace EVRODOR
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.borealityy.peaktextchat", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "ralravik.peak.evrodor";
        public const string NAME = "RalraVik";
        public const string VERSION = "1.4.2";

        static readonly int LEAN_HASH = Animator.StringToHash("Floor Lean Forward");

        // ---- settings ------------------------------------------------------
        const string PROP = "evrodor";                        // player property: the scout being hugged
        const int HUG_SECONDS = 12;                        // how long the hug stays
        const float NOTE_COOLDOWN = 5f;                    // the same chat line is not shown again within this time
        const string POSE_ITEM = "Passport";               // the item whose hand grips are used for the two-sided pose
        const float BLEND_SECONDS = 0.3f;                  // fade the pose in / out
        const int MAX_DIST_CM = 450;                       // distance between the two chests: more ends it
        const int PICK_DIST_CM = 400;                      // how far /hug reaches for its target
        // the open pose: my hands relative to my own head (cm)
        const int POSE_FORWARD_CM = 0;                     // shifts the whole pose line backwards (-) or forwards (+)
        const int POSE_HEIGHT_CM = 0;                      // shifts the whole pose line down (-) or up (+)
        const int POSE_SPREAD_PCT = 100;                   // how wide the pose holds: 0 joined, 100 as far apart as the item's grips
        const int POSE_LEAN_PCT = 40;                      // how far forward the body leans towards them (0-100), released as they get close
        const float CLOSE_SECONDS = 0.5f;                  // fade-in / fade-out time of the embrace
        const float SCAN_SECONDS = 0.1f;                   // how often do the remote scouts get looked at
        const float NEAR_PICK = 1.5f;                      // a scout this close is found even when aim is off
        /// <summary>
        /// Degrees either side of the look direction.
        /// </summary>
        const float PICK_ANGLE = 50f;
        const float REMOTE_MAX = 8f;                       // a remote scout further than this from its target is not shown hugging [m]
        const float LEAN_FAR = 1.4f, LEAN_NEAR = 0.7f;     // lean range, released as they get close
        // the embrace: the hands go around the other's back
        const int EMB_DIST_CM = 36;                        // the chest distance the embrace holds
        const int EMB_BACK_CM = 15;                        // how far behind the other's chest the hands reach
        const int EMB_SIDE_CM = 14;                        // how far each hand sits to the side
        const int EMB_RIGHT_UP_CM = -6;                    // height of the right hand
        const int EMB_LEFT_UP_CM = -5;                     // height of the left hand
        const int EMB_LEAN_DEG = 2;                        // the upper body leans in by this much
        const int EMB_TILT_DEG = 40;                       // the head tilts sideways, about the hug line
        const int EMB_NOD_DEG = 8;                         // the head nods in, about the sideways line
        const float CLASP_K = 150f, CLASP_MAX = 50f;       // pull of the two hands back to their pose distance (per m / cap)
        const int CLASP_PCT = 100;                         // strength of that pull in %
        const float PULL_ACC = 6f;                         // m/s2 towards the other, while not embraced
        const float PULL_REST = 0.5f;                      // 50 cm gap between the chests
        const float PULL_RANGE = 0.5f;                     // over this many metres, 1-0
        const float PULL_MUTUAL = 2f;                      // factor when both hug
        const int PULL_PCT = 100;
        /// <summary>
        /// Spring per metre, damping per m/s and cap in m/s² for holding the embrace distance.
        /// </summary>
        const float HOLD_K = 25f, HOLD_DAMP = 4f, HOLD_MAX = 8f;
        const float SEPARATE = 0.68f;                      // a pair that let go and is further apart than this collides again
        const float RELEASE_SECONDS = 2.5f;                // this long a pair that let go still does not collide
        const float RELEASE_ACC = 6f;                      // what pushes them apart after the split
        const int CAMERA_CM = 250;                         // camera distance during the embrace

        /// <summary>
        /// One entry per character hugging, mine from /hug and remote ones from their player
        /// property.
        /// </summary>
        class Hug
        {
            public Character Target;
            public bool Active;
            public float Blend;       // 0..1, fades in over BLEND_SECONDS
            public bool Close;
            public float CloseBlend;  // 0..1, fades in over CLOSE_SECONDS
            public float StartTime;   // when the hug (re)started
            public bool OwnPose;
            public float Sep;         // distance between the two hand targets
            public bool RotSaved;
            public float RotL, RotR;
            public bool LeanChecked, HasLean;
            public bool NestChecked, Nested;
            public bool WasMutual;    // they returned the hug at some point
            public float MutualSince; // when they did
            public float Dist = 999f; // distance at the last ConfigureIK
        }

        // One embrace: the two said /hug to each other and have no item.
        // Engaging stops their bodies colliding with each other. The bodies stay
        // collidable with everything else, so a scout in the way is still a wall,
        // and a scout who runs too far away ends the embrace again and the bodies
        // collide once more.
        class Pair
        {
            public Character A, B;
            public Collider[] CA, CB;
            public bool Close;        // they are hugging right now this frame
            public int Seen;          // the frame they were last seen close
            public float ReleaseBy;   // when the embrace ends at the latest after Close turned off
        }

        // ---- the two-sided pose --------------------------------------------
        class Pose
        {
            public Vector3 ItemPos = new Vector3(0f, -0.3f, 0.45f); // item relative to the head, facing the other (right, up, forward), when no item is found
            public Vector3 HandL = new Vector3(-0.08f, 0f, 0f);       // hands relative to the item
            public Vector3 HandR = new Vector3(0.08f, 0f, 0f);
            public Vector3 LFwd;                                       // hand rotation in the item's own frame (LookRotation(f, u) per hand)
            public Vector3 LUp;
            public Vector3 RFwd;
            public Vector3 RUp;
            public bool HasRot;
            public string Source = "built-in numbers";
        }

        internal static Plugin Instance;
        /// <summary>
        /// Keyed by the hugging character, and removed only once its pose has faded out.
        /// </summary>
        static readonly Dictionary<Character, Hug> Hugs = new Dictionary<Character, Hug>();
        static readonly List<Pair> Pairs = new List<Pair>();
        static AccessTools.FieldRef<CharacterAnimations, Character> _animChar;
        static int _errors;

        Pose _pose;
        float _scan;
        /// <summary>
        /// 0 means my property holds no hug.
        /// </summary>
        int _propValue;          // what my player property currently holds
        bool _chatHook;
        int _noteActor;          // who the last line was about ...
        float _noteTime = -100f; // ... and when it was sent
        bool _camOn;             // the scout camera is pulled back for an embrace

        // The camera is pulled back through the game's rocketing view while a close
        // embrace lasts; both fields are private in the game.
        static AccessTools.FieldRef<MainCameraMovement, bool> _isRocketing;
        static AccessTools.FieldRef<MainCameraMovement, float> _spectateZoom;

        void Awake()
        {
            Instance = this;
            try
            {
                // A field missing in the game leaves the accessor null, and each use checks for
                // that.
                _animChar = AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");
            }
            catch (Exception e)
            {
                Logger.LogWarning("[EVRODOR] field 'character' not reachable (" + e.Message + ") - using GetComponent instead");
            }
            try
            {
                _isRocketing = AccessTools.FieldRefAccess<MainCameraMovement, bool>("isRocketing");
            }
            catch (Exception e)
            {
                Logger.LogWarning("[EVRODOR] camera field 'isRocketing' not reachable (" + e.Message + ")");
            }
            try
            {
                _spectateZoom = AccessTools.FieldRefAccess<MainCameraMovement, float>("spectateZoom");
            }
            catch (Exception e)
            {
                Logger.LogWarning("[EVRODOR] camera field 'spectateZoom' not reachable (" + e.Message + ") - the camera distance stays at the game's value");
            }
            var harmony = new Harmony(GUID);
            int hooks = 0;
            hooks += Patch(harmony, typeof(CharacterAnimations), "ConfigureIK", "ConfigureIKPostfix");
            hooks += Patch(harmony, typeof(CharacterAnimations), "HandleIK", "HandleIKPostfix");
            hooks += Patch(harmony, typeof(CharacterAnimations), "Update", "AnimUpdatePostfix");
            hooks += Patch(harmony, typeof(Character), "SetRotation", "SetRotationPostfix");

            // /hug is caught in PeakTextChat's send method before it goes out.
            // When that mod is not there, /hug simply does not work.
            try
            {
                Type chatType = AccessTools.TypeByName("PeakTextChat.TextChatManager");
                MethodInfo send = chatType != null
                    ? AccessTools.Method(chatType, "SendChatMessage", new[] { typeof(string) })
                    : null;
                if (send != null)
                {
                    // Reflection is used so the mod loads without PeakTextChat.
                    harmony.Patch(send, prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(SendPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                    _chatHook = true;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("[EVRODOR] chat hook failed: " + e.Message);
            }

            Logger.LogInfo("[EVRODOR] RalraVik " + VERSION + " loaded - hooks " + hooks + " of 4" +
                           " | " + (_chatHook ? "/hug: PeakTextChat hook ok" : "PeakTextChat NOT found - /hug is off"));
        }

        int Patch(Harmony h, Type type, string method, string postfix)
        {
            try
            {
                var m = AccessTools.Method(type, method);
                var p = typeof(Plugin).GetMethod(postfix, BindingFlags.NonPublic | BindingFlags.Static);
                // The postfix must be a static non-public method of Plugin. Each hook counts 1
                // towards the "of 4" in the load line.
                if (m == null || p == null)
                {
                    Logger.LogError("[EVRODOR] " + type.Name + "." + method + " not found - that part is off");
                    return 0;
                }
                h.Patch(m, postfix: new HarmonyMethod(p));
                return 1;
            }
            catch (Exception e)
            {
                Logger.LogError("[EVRODOR] hook on " + type.Name + "." + method + " failed: " + e.Message);
                return 0;
            }
        }

        // ---- the chat command, going through PeakTextChat's own hook --------

        static bool SendPrefix(string message)
        {
            try
            {
                if (Instance == null || string.IsNullOrEmpty(message)) return true;
                string m = message.Trim();
                if (!m.StartsWith("/hug", StringComparison.OrdinalIgnoreCase)) return true;
                // "/hug" alone or "/hug ..." runs the command, and anything after the space is
                // ignored. "/hugs" fails this test and goes through to the chat unchanged.
                if (m.Length > 4 && !char.IsWhiteSpace(m[4])) return true;   // "/hugs" is someone else's command
                Instance.Command();
                // A Harmony prefix returning false skips PeakTextChat's send, so the line never
                // reaches the other players.
                return false;                                                 // never sent to the others
            }
            catch (Exception e)
            {
                if (Instance != null) Instance.Logger.LogError("[EVRODOR] /hug failed: " + e.Message);
                // On an error the message is sent as normal chat.
                return true;
            }
        }

        void Command()
        {
            // A pose built without item grips is dropped, so the next /hug looks the item up
            // again. A pose with grips stays cached.
            if (_pose != null && !_pose.HasRot) _pose = null;                 // "no item grip found" is worth one retry per hug

            Character me = Character.localCharacter;
            if (!PhotonNetwork.InRoom || me == null)
            {
                Logger.LogInfo("[EVRODOR] /hug: not in a lobby - nothing started");
                return;
            }

            Hug h;
            // Typing /hug while hugging ends the hug, so the command toggles.
            if (Hugs.TryGetValue(me, out h) && h.Active) { StopLocal(me, h, "/hug typed again"); return; }

            string why = WhyNot(me);
            if (why != null) { Logger.LogInfo("[EVRODOR] /hug: not started - " + why); Note("You can't hug right now."); return; }

            Character target = PickTarget(me);
            if (target == null)
            {
                Logger.LogInfo("[EVRODOR] /hug: not started - nobody within reach");
                Note("Nobody close enough to hug.");
                return;
            }

            if (h == null) { h = new Hug(); Hugs[me] = h; }
            h.Target = target;
            h.Active = true;
            h.StartTime = Time.time;
            h.Dist = 999f;
            h.WasMutual = false;
            // The view ID goes into the synced player property, and 0 means no hug. Other clients
            // read it in ScanOthers, which only treats ids above 0 as a target.
            SetProp(target.refs.view.ViewID);
            GetPose();
            Logger.LogInfo("[EVRODOR] hug start: -> " + NameOf(target) +
                           (me.data.currentItem != null ? " (holding an item: the item pose stays, no embrace)" : ""));
        }

        // Another scout started hugging me: one line in the chat, not repeated
        // for the same scout within NOTE_COOLDOWN.
        void Incoming(Character from)
        {
            try
            {
                Player p = from.refs.view.Owner;
                int actor = p != null ? p.ActorNumber : 0;
                // Actor 0 stands for a scout with no owner.
                if (actor == _noteActor && Time.time - _noteTime < NOTE_COOLDOWN) return;
                _noteActor = actor;
                _noteTime = Time.time;
                Note(NameOf(from) + " is coming in with a hug");
                Logger.LogInfo("[EVRODOR] chat line shown: " + NameOf(from) + " is coming in with a hug");
            }
            catch (Exception e)
            {
                Logger.LogWarning("[EVRODOR] chat line not shown: " + e.Message);
            }
        }

        static string WhyNot(Character c)
        {
            CharacterData d = c.data;
            if (d == null) return "no character data";
            if (d.dead) return "dead";
            if (d.passedOut || d.fullyPassedOut) return "passed out";
            if (d.fallSeconds > 0f) return "fallen over";
            if (d.isClimbing || d.isRopeClimbing || d.isVineClimbing) return "climbing";
            if (d.carrier != null) return "being carried";
            return null;
        }

        // Who the command is aimed at: the one I look at first, the closest
        // within NEAR_PICK otherwise. Humans only - a bot has no embrace.
        Character PickTarget(Character me)
        {
            Vector3 lookFrom = me.Head;
            Vector3 dir = me.data.lookDirection;
            // Reach has a floor of 0.5 m. 400 cm gives 4 m from my head to their chest.
            float maxDist = Mathf.Max(50, PICK_DIST_CM) * 0.01f;

            float bestScore = float.MaxValue;
            float bestClose = NEAR_PICK;
            Character targeted = null, closest = null;
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Bots, the dead and scouts without a network view are never picked.
                if (c == null || c == me || c.isBot || c.data == null || c.data.dead || c.refs == null || c.refs.view == null) continue;
                Vector3 p;
                if (!Chest(c, out p)) continue;
                Vector3 to = p - lookFrom;
                float dist = to.magnitude;
                if (dist > maxDist) continue;
                // The closest fallback is taken before the angle test, so a scout behind me within
                // NEAR_PICK still counts. It is used only when nobody is in the aim cone.
                if (dist < bestClose) { bestClose = dist; closest = c; }
                float ang = Vector3.Angle(dir, to);
                if (ang > PICK_ANGLE) continue;
                // One metre of distance weighs as much as 8 degrees of aim. For example, 10° at 3
                // m and 30° at 0.5 m both score 34.
                float score = ang + dist * 8f;
                if (score < bestScore) { bestScore = score; targeted = c; }
            }
            // A scout in the aim cone always wins over the closest one.
            return targeted != null ? targeted : closest;
        }

        void StopLocal(Character me, Hug h, string why)
        {
            h.Active = false;
            SetProp(0);
            Logger.LogInfo("[EVRODOR] hug end: " + why);
        }

        void SetProp(int viewId)
        {
            try
            {
                // Unchanged values are not sent again, because TickLocal and Update may ask for 0
                // every frame.
                if (_propValue == viewId) return;
                _propValue = viewId;
                if (PhotonNetwork.LocalPlayer != null)
                    PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PROP, viewId } });
            }
            catch (Exception e)
            {
                Logger.LogWarning("[EVRODOR] could not set the player property: " + e.Message);
            }
        }

        // One line in PeakTextChat's own chat box, orange so it reads as a system
        // note; shown only to me.
        static void Note(string msg)
        {
            try
            {
                Type dis = AccessTools.TypeByName("PeakTextChat.TextChatDisplay");
                // PeakTextChat is looked up on every call. Without it, nothing is shown.
                object inst = dis != null ? AccessTools.Field(dis, "instance").GetValue(null) : null;
                MethodInfo add = dis != null ? AccessTools.Method(dis, "AddMessage", new[] { typeof(string) }) : null;
                if (inst != null && add != null) add.Invoke(inst, new object[] { "<color=#FFA500>" + msg + "</color>" });
            }
            catch { }
        }

        // ---- the two-sided pose, from the item's own grips -----------------

        Pose GetPose()
        {
            // The pose is built once and shared by every hug until Command drops it.
            if (_pose != null) return _pose;
            Pose pose = null;
            try
            {
                ItemDatabase db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                if (db != null && db.itemLookup != null)
                {
                    foreach (KeyValuePair<ushort, Item> kv in db.itemLookup)
                    {
                        Item it = kv.Value;
                        // The item is matched by its object name, and only the first match is
                        // used.
                        if (it == null || it.gameObject.name != POSE_ITEM) continue;
                        Transform left = it.transform.Find("Hand_L");
                        Transform right = it.transform.Find("Hand_R");
                        if (left == null || right == null)
                        {
                            Logger.LogWarning("[EVRODOR] item '" + POSE_ITEM + "' has no two hand grips");
                            break;
                        }
                        pose = new Pose();
                        pose.ItemPos = it.defaultPos;
                        pose.HandR = Vector3.Scale(right.localPosition, it.transform.lossyScale);
                        pose.HandL = Vector3.Scale(left.localPosition, it.transform.lossyScale);
                        pose.RFwd = it.transform.InverseTransformDirection(right.forward);
                        pose.RUp = it.transform.InverseTransformDirection(right.up);
                        pose.LFwd = it.transform.InverseTransformDirection(left.forward);
                        pose.LUp = it.transform.InverseTransformDirection(left.up);
                        pose.HasRot = true;
                        pose.Source = "item '" + POSE_ITEM + "' (pos " + VectorText(pose.ItemPos) +
                                      ", Hand_L " + VectorText(pose.HandL) + ", Hand_R " + VectorText(pose.HandR) +
                                      ", right-hand only " + it.rightHandOnly + ")";
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("[EVRODOR] could not read the pose item: " + e.Message);
                pose = null;
            }
            // With no item, or a failed read, the built-in numbers are used.
            if (pose == null) pose = new Pose();
            _pose = pose;
            Logger.LogInfo("[EVRODOR] one-sided pose from " + pose.Source);
            return pose;
        }

        static string VectorText(Vector3 v) { return "(" + v.x.ToString("0.00") + " " + v.y.ToString("0.00") + " " + v.z.ToString("0.00") + ")"; }

        // ---- per-frame: stop conditions, lookups, blend --------------------

        void Update()
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    // Leaving the room drops every hug. With no hug left, TickCamera turns the
                    // pulled-back view off.
                    if (Hugs.Count > 0) Hugs.Clear();
                    if (Pairs.Count > 0) ReleaseAllPairs("left the lobby");
                    // Any hug still set in the property is cleared.
                    if (_propValue != 0) SetProp(0);
                    TickCamera();
                    return;
                }

                // Order matters: my hug is checked, remote hugs are read, then pairs are decided
                // from both, and only then are the blends moved and finished entries removed.
                TickLocal();

                _scan -= Time.deltaTime;
                // Remote scouts are looked at every SCAN_SECONDS, not every frame.
                if (_scan <= 0f) { _scan = SCAN_SECONDS; ScanOthers(); }

                TickPairs();
                TickBlends(Time.deltaTime);
                TickCamera();
            }
            catch (Exception e)
            {
                Fail("update", e);
            }
        }

        // Pull the view back while my own hug is a close embrace. Started only when
        // the game is not rocketing already; only turned off when the mod started it.
        // Not while I am dead or passed out.
        void TickCamera()
        {
            try
            {
                Character me = Character.localCharacter;
                Hug h = null;
                bool want = me != null && me.data != null && !me.data.dead && !me.data.fullyPassedOut &&
                            Hugs.TryGetValue(me, out h) && h.Active && h.Close;
                if (want == _camOn) return;

                MainCameraMovement cam = Zorro.Core.Singleton<MainCameraMovement>.Instance;
                if (cam == null) { _camOn = false; return; }

                if (want)
                {
                    // _camOn stays false, so this is checked again every frame until the game
                    // stops rocketing.
                    if (_isRocketing != null && _isRocketing(cam)) return;
                    cam.StartRocketing();
                    // 250 cm is 2.5 m, kept within the game's own zoom range.
                    if (_spectateZoom != null) _spectateZoom(cam) = Mathf.Clamp(CAMERA_CM * 0.01f, cam.spectateZoomMin, cam.spectateZoomMax);
                    _camOn = true;
                    Logger.LogInfo("[EVRODOR] camera: pulled back (" + CAMERA_CM + " cm)");
                }
                else
                {
                    _camOn = false;
                    // _camOn is cleared first, so a throwing StopRocketing is not retried every
                    // frame.
                    if (me != null) cam.StopRocketing();
                    Logger.LogInfo("[EVRODOR] camera: back to normal");
                }
            }
            catch (Exception e)
            {
                _camOn = false;
                Fail("camera", e);
            }
        }

        // A pair of mine that let go but still overlaps: my body is pushed away
        // from the other, the harder the closer they are, so they are apart
        // before their bodies collide again.
        void FixedUpdate()
        {
            try
            {
                if (Pairs.Count == 0) return;
                Character me = Character.localCharacter;
                if (me == null || me.refs == null || me.refs.ragdoll == null) return;
                for (int i = 0; i < Pairs.Count; i++)
                {
                    Pair p = Pairs[i];
                    // Only pairs that have let go are pushed, and only my own scout is moved here.
                    if (p.Close) continue;
                    if (p.A != me && p.B != me) continue;
                    Character other = p.A == me ? p.B : p.A;
                    Vector3 mine, theirs;
                    if (other == null || !Chest(me, out mine) || !Chest(other, out theirs)) continue;
                    Vector3 away = mine - theirs;
                    away.y = 0f;
                    float dist = away.magnitude;
                    if (dist >= SEPARATE) continue;
                    // Under 2 cm the direction between the chests is not usable, so my scout is
                    // pushed backwards from where it looks.
                    if (dist < 0.02f)
                    {
                        away = -me.data.lookDirection_Flat;
                        away.y = 0f;
                    }
                    if (away.sqrMagnitude < 0.0001f) continue;
                    // Push is RELEASE_ACC scaled by overlap plus a floor of 1. At 0 m it is 7
                    // m/s², at 0.34 m it is 4, and near SEPARATE it is 1. It goes to every ragdoll
                    // part as an acceleration, so the whole body moves regardless of part mass.
                    Vector3 push = away.normalized * (RELEASE_ACC * (1f - dist / SEPARATE) + 1f);
                    List<Bodypart> parts = me.refs.ragdoll.partList;
                    for (int k = 0; k < parts.Count; k++)
                        if (parts[k] != null) parts[k].AddForce(push, ForceMode.Acceleration);
                }
            }
            catch (Exception e)
            {
                Fail("release", e);
            }
        }

        // Decide the embrace once per frame: a pair that is no longer close ends
        // after RELEASE_SECONDS, or straight away once they are more than SEPARATE
        // apart.
        void TickPairs()
        {
            int frame = Time.frameCount;
            foreach (KeyValuePair<Character, Hug> kv in Hugs)
            {
                Character c = kv.Key;
                Hug h = kv.Value;
                // An embrace needs both to be hugging each other with empty hands. Both entries of
                // a mutual pair reach the same Pair through FindPair, which matches either order.
                bool close = c != null && h.Active && h.Target != null && c.data != null && h.Target.data != null &&
                             c.data.currentItem == null && h.Target.data.currentItem == null && Mutual(c, h);
                h.Close = close;
                if (!close) continue;
                Pair p = FindPair(c, h.Target);
                if (p == null) p = Engage(c, h.Target);
                // Without a pair, because there are no solid colliders or Engage failed, there is
                // no embrace pose or hold this frame. Engage is tried again next frame.
                if (p == null) { h.Close = false; continue; }
                if (!p.Close) Logger.LogInfo("[EVRODOR] embrace again: " + NameOf(p.A) + " + " + NameOf(p.B));
                p.Close = true;
                p.Seen = frame;
            }

            for (int i = Pairs.Count - 1; i >= 0; i--)
            {
                Pair p = Pairs[i];
                // The release timer is set once, on the first frame the pair is not seen close. A
                // pair seen close again before removal is reused ("embrace again").
                if (p.Close && p.Seen != frame)
                {
                    p.Close = false;
                    p.ReleaseBy = Time.time + RELEASE_SECONDS;
                }
                if (p.Close) continue;
                // Not hugging close any more: the distance / run-off end it once
                // RELEASE_SECONDS are out - or straight away when they grow apart.
                string why = null;
                if (p.A == null || p.B == null) why = "one of them is gone";
                else if (Time.time > p.ReleaseBy) why = "after " + RELEASE_SECONDS.ToString("0.0") + " s";
                else
                {
                    Vector3 a, b;
                    if (Chest(p.A, out a) && Chest(p.B, out b))
                    {
                        Vector3 d = a - b;
                        d.y = 0f;
                        if (d.magnitude > SEPARATE) why = "the two are " + d.magnitude.ToString("0.00") + " m apart";
                    }
                }
                if (why != null)
                {
                    // Collisions are restored before the pair leaves the list. Otherwise nothing
                    // would turn them back on.
                    CollideOrNot(p, true);
                    Logger.LogInfo("[EVRODOR] embrace off: " + NameOf(p.A) + " + " + NameOf(p.B) + " - their bodies collide again (" + why + ")");
                    Pairs.RemoveAt(i);
                }
            }
        }

        static Pair FindPair(Character a, Character b)
        {
            for (int i = 0; i < Pairs.Count; i++)
            {
                Pair p = Pairs[i];
                if ((p.A == a && p.B == b) || (p.A == b && p.B == a)) return p;
            }
            return null;
        }

        Pair Engage(Character a, Character b)
        {
            try
            {
                Pair p = new Pair { A = a, B = b, CA = Solid(a), CB = Solid(b), Close = true };
                // A scout with no solid collider gives no pair, and no collisions are changed.
                if (p.CA.Length == 0 || p.CB.Length == 0) return null;
                CollideOrNot(p, false);
                Pairs.Add(p);
                Logger.LogInfo("[EVRODOR] embrace on: " + NameOf(a) + " + " + NameOf(b) +
                               " - their bodies do not collide with each other now (" +
                               p.CA.Length + " x " + p.CB.Length + " colliders)");
                return p;
            }
            catch (Exception e)
            {
                Fail("embrace", e);
                return null;
            }
        }

        // Every collider of a scout that is not a trigger.
        static Collider[] Solid(Character c)
        {
            // Inactive colliders are included, so ones enabled later are ignored as well.
            Collider[] all = c.GetComponentsInChildren<Collider>(true);
            List<Collider> keep = new List<Collider>(all.Length);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && !all[i].isTrigger) keep.Add(all[i]);
            return keep.ToArray();
        }

        static void CollideOrNot(Pair p, bool on)
        {
            for (int i = 0; i < p.CA.Length; i++)
            {
                Collider a = p.CA[i];
                if (a == null) continue;
                for (int j = 0; j < p.CB.Length; j++)
                {
                    Collider b = p.CB[j];
                    if (b == null || a == b) continue;
                    // Each collider pair is set on its own, so one that throws does not stop the
                    // rest. Passing !on means on=true lets them collide again.
                    try { Physics.IgnoreCollision(a, b, !on); } catch { }
                }
            }
        }

        // A lobby left - no pair keeps ignoring collisions.
        void ReleaseAllPairs(string why)
        {
            for (int i = 0; i < Pairs.Count; i++)
                CollideOrNot(Pairs[i], true);
            Logger.LogInfo("[EVRODOR] " + Pairs.Count + " embrace(s) ended - bodies collide again (" + why + ")");
            Pairs.Clear();
        }

        // Which character a CharacterAnimations instance belongs to - the field is
        // private in the game, so it is read once with AccessTools.FieldRef and
        // falls back to GetComponent on that object when it is not reachable.
        static Character CharOf(CharacterAnimations a)
        {
            if (_animChar == null) return a.GetComponent<Character>();
            return _animChar(a);
        }

        // Is this character hugging right now, with its pose still blended in.
        static bool Running(Character c, out Hug h)
        {
            h = null;
            if (Hugs.Count == 0 || Instance == null || c == null || !Hugs.TryGetValue(c, out h)) return false;
            // A hug that ended but is still fading out counts as running, so the pose eases out
            // instead of snapping.
            return h.Blend > 0f && h.Target != null && c.refs != null && c.data != null;
        }

        void TickLocal()
        {
            Character me = Character.localCharacter;
            Hug h;
            if (me == null || !Hugs.TryGetValue(me, out h) || !h.Active)
            {
                if (me == null && _propValue != 0) SetProp(0);
                return;
            }

            string why = null;
            // Both returned the hug: the 12 s start over from that moment.
            bool mutual = Mutual(me, h);
            if (mutual && !h.WasMutual)
            {
                h.WasMutual = true;
                h.MutualSince = Time.time;
                h.StartTime = Time.time;
                Logger.LogInfo("[EVRODOR] both hug now - my time starts again (" + HUG_SECONDS + " s)");
            }
            else if (!mutual && h.WasMutual)
            {
                h.WasMutual = false;
                // Under half a second is the pose coming apart while it is set up -
                // not counted as letting go.
                if (Time.time - h.MutualSince > 0.5f) why = "the other scout let go";
            }

            float elapsed = Time.time - h.StartTime;
            if (why == null)
            {
                if (h.Target == null) why = "the other scout is gone";
                else if (h.Target.data == null || h.Target.data.dead) why = "the other scout died";
                else if ((why = WhyNot(me)) == null)
                {
                    // The floor of 1 s keeps a zero setting from ending the hug on its first
                    // frame. A jump in the first half-second is not counted.
                    if (elapsed > Mathf.Max(1, HUG_SECONDS)) why = "time is up (" + HUG_SECONDS + " s)";
                    else if (elapsed > 0.5f && me.input != null && me.input.jumpWasPressed) why = "jump";
                    else
                    {
                        Vector3 my, other;
                        if (Chest(me, out my) && Chest(h.Target, out other))
                        {
                            float d = Vector3.Distance(my, other);
                            // Floor of 1 m. 450 cm gives 4.5 m, measured in 3D between the chests,
                            // while the pair checks use only the horizontal distance.
                            if (d > Mathf.Max(100, MAX_DIST_CM) * 0.01f) why = "too far apart (" + d.ToString("0.0") + " m)";
                        }
                    }
                }
            }

            if (why != null) StopLocal(me, h, why);
        }

        // Find a hugging scout for every other player from that player's property.
        // A scout whose property is gone, or whose target is dead or too far away,
        // comes out of the loop at the next scan.
        void ScanOthers()
        {
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsLocal || c.isBot || c.refs == null || c.refs.view == null) continue;
                Player p = c.refs.view.Owner;
                if (p == null) continue;

                int id = 0;
                object v;
                // Only an int property counts. Anything else, or a missing property, reads as no
                // hug.
                if (p.CustomProperties != null && p.CustomProperties.TryGetValue(PROP, out v) && v is int) id = (int)v;

                Hug h;
                Hugs.TryGetValue(c, out h);

                Character target = id > 0 ? FindByView(id) : null;
                if (target != null && (target == c || target.data == null || target.data.dead)) target = null;
                if (target != null)
                {
                    Vector3 a, b;
                    // A target more than REMOTE_MAX (8 m) from the hugger is treated as no hug,
                    // whatever the property says.
                    if (!Chest(c, out a) || !Chest(target, out b) || Vector3.Distance(a, b) > REMOTE_MAX) target = null;
                }

                if (target == null)
                {
                    if (h != null && h.Active)
                    {
                        h.Active = false;
                        Logger.LogInfo("[EVRODOR] " + NameOf(c) + " stopped hugging");
                    }
                    continue;
                }

                if (h == null) { h = new Hug(); Hugs[c] = h; }
                // Only a new or changed target restarts the entry. Remote entries are never timed
                // here and end only through the property or this scan.
                if (!h.Active || h.Target != target)
                {
                    h.Target = target;
                    h.Active = true;
                    h.StartTime = Time.time;
                    h.Dist = 999f;
                    Logger.LogInfo("[EVRODOR] " + NameOf(c) + " hugs " + NameOf(target));
                    // The chat line appears only on the client of the scout being hugged.
                    if (target.IsLocal) Incoming(c);
                }
            }
        }

        static Character FindByView(int id)
        {
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.isBot || c.refs == null || c.refs.view == null) continue;
                if (c.refs.view.ViewID == id) return c;
            }
            return null;
        }

        readonly List<Character> _keys = new List<Character>();

        // Both are hugging each other, so the whole hug counts.
        static bool Mutual(Character c, Hug h)
        {
            Hug back;
            // True only when the target has an active hug of its own aimed back at c.
            return h.Target != null && Hugs.TryGetValue(h.Target, out back) && back.Active && back.Target == c;
        }

        void TickBlends(float dt)
        {
            if (Hugs.Count == 0) return;
            _keys.Clear();
            // The keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var kv in Hugs) _keys.Add(kv.Key);
            for (int i = 0; i < _keys.Count; i++)
            {
                Character c = _keys[i];
                Hug h = Hugs[c];
                if (c == null) { Hugs.Remove(c); continue; }
                if (h.Target == null) h.Active = false;
                // dt / BLEND_SECONDS reaches full blend in 0.3 s, and the close blend takes 0.5 s.
                // Both fade back out at the same rates after the hug ends.
                h.Blend = Mathf.MoveTowards(h.Blend, h.Active ? 1f : 0f, dt / BLEND_SECONDS);
                h.CloseBlend = Mathf.MoveTowards(h.CloseBlend, h.Active && h.Close ? 1f : 0f, dt / CLOSE_SECONDS);
                // The entry is removed only after the pose has faded out, and only then are the
                // saved rotation weights written back.
                if (!h.Active && h.Blend <= 0f) { Restore(c, h); Hugs.Remove(c); }
            }
        }

        static void Restore(Character c, Hug h)
        {
            try
            {
                // Nothing is written back if the weights were never changed.
                if (!h.RotSaved || c.refs == null) return;
                if (c.refs.ikLeft != null) c.refs.ikLeft.data.targetRotationWeight = h.RotL;
                if (c.refs.ikRight != null) c.refs.ikRight.data.targetRotationWeight = h.RotR;
            }
            catch { }
        }

        // ---- body lookups ---------------------------------------------------

        static bool HasParam(Animator a, int hash)
        {
            try { foreach (AnimatorControllerParameter p in a.parameters) if (p.nameHash == hash) return true; } catch { }
            return false;
        }

        static bool Chest(Character c, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (c == null || c.refs == null) return false;
            Vector3 l, r;
            // The chest is the midpoint of the two arm parts, falling back to the torso, then the
            // hip rig.
            if (Part(c, BodypartType.Arm_L, out l) && Part(c, BodypartType.Arm_R, out r)) { pos = (l + r) * 0.5f; return true; }
            if (Part(c, BodypartType.Torso, out pos)) return true;
            if (c.refs.hip != null && c.refs.hip.Rig != null) { pos = c.refs.hip.Rig.position; return true; }
            return false;
        }

        static bool Body(Character c, BodypartType type, out Bodypart p)
        {
            p = null;
            CharacterRagdoll r = c.refs.ragdoll;
            return r != null && r.partDict != null && r.partDict.TryGetValue(type, out p) && p != null && p.Rig != null;
        }

        static bool Part(Character c, BodypartType type, out Vector3 pos)
        {
            Bodypart p;
            if (!Body(c, type, out p)) { pos = Vector3.zero; return false; }
            pos = p.Rig.position;
            return true;
        }

        // A scout's name with the game's own tags (<color>, <i>, ...) removed - the
        // chat box renders rich text, so the raw nick would misdraw it.
        static string NameOf(Character c)
        {
            try
            {
                string raw = c.refs.view.Owner.NickName ?? "?";
                var sb = new System.Text.StringBuilder(raw.Length);
                bool skip = false;
                // Everything from '<' to the next '>' is dropped. For example, "<b>Ann</b>"
                // becomes "Ann". A '<' with no '>' after it drops the rest of the name.
                foreach (char ch in raw)
                {
                    if (ch == '<') skip = true;
                    else if (ch == '>') { skip = false; continue; }
                    if (!skip) sb.Append(ch);
                }
                return sb.ToString();
            }
            catch { return "?"; }
        }

        static void Fail(string where, Exception e)
        {
            // At most 5 errors are logged per session, and the counter never resets.
            if (_errors >= 5 || Instance == null) return;
            _errors++;
            Instance.Logger.LogError("[EVRODOR] " + where + ": " + e.GetType().Name + " - " + e.Message +
                                     (_errors == 5 ? " (further errors are not logged)" : ""));
        }

        // ---- the patches ---------------------------------------------------

        // While the two embrace, the body is turned to face the other.
        static void SetRotationPostfix(Character __instance)
        {
            try
            {
                Hug h;
                if (!Running(__instance, out h) || h.CloseBlend <= 0f) return;
                Character.CharacterRefs r = __instance.refs;
                if (r.rigCreator == null) return;
                Vector3 my, other;
                if (!Chest(__instance, out my) || !Chest(h.Target, out other)) return;
                Vector3 toTarget = other - my;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude < 0.0004f) return;
                Transform t = r.rigCreator.transform;
                // This runs after the game's SetRotation, so it overrides it, weighted by both
                // blends. Under 2 cm apart the direction is not used.
                t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(toTarget, Vector3.up), h.CloseBlend * h.Blend);
            }
            catch (Exception e)
            {
                Fail("SetRotation", e);
            }
        }

        // The hand targets: the item pose while walking up, around the other's back
        // once the two embrace; the body and head lean in, and the pull towards the
        // other is applied.
        static void ConfigureIKPostfix(CharacterAnimations __instance)
        {
            try
            {
                Character c = Hugs.Count == 0 ? null : CharOf(__instance);
                Hug h;
                if (!Running(c, out h)) return;
                Character.CharacterRefs r = c.refs;
                if (r.IKHandTargetLeft == null || r.IKHandTargetRight == null || r.hip == null) return;
                if (r.hip.Rig == null || r.head == null) return;

                Plugin pl = Instance;

                Vector3 my, other;
                if (!Chest(c, out my) || !Chest(h.Target, out other)) return;
                Vector3 toTarget = other - my;
                toTarget.y = 0f;
                h.Dist = toTarget.magnitude;
                if (toTarget.sqrMagnitude < 0.0004f) { toTarget = c.data.lookDirection_Flat; toTarget.y = 0f; }
                if (toTarget.sqrMagnitude < 0.0001f) return;
                toTarget.Normalize();

                // Cross(up, forward) in Unity points to the body's right.
                Vector3 right = Vector3.Cross(Vector3.up, toTarget);
                Vector3 hipOffset = r.hip.transform.position - r.hip.Rig.position;   // hip Rig -> hip transform
                float w = h.CloseBlend * h.Blend;

                // The upper body leans in a little, about the sideways line; the hand
                // targets lean with it when the hand and head hang under that part.
                Bodypart upper = null;
                float tilt = 0f;
                if (w > 0f)
                {
                    if (Body(c, BodypartType.Mid, out upper) || Body(c, BodypartType.Torso, out upper))
                    {
                        tilt = EMB_LEAN_DEG * w;
                        if (!h.NestChecked)
                        {
                            h.NestChecked = true;
                            // Checked once per Hug entry.
                            h.Nested = HangsOn(c, BodypartType.Hand_R, upper) && HangsOn(c, BodypartType.Head, upper);
                        }
                    }
                }

                h.OwnPose = c.data.currentItem == null;

                if (h.OwnPose)
                {
                    Pose pose = pl.GetPose();
                    Quaternion fwdRot = Quaternion.LookRotation(toTarget, Vector3.up);
                    float widen = 1f;

                    Vector3 itemPos = r.head.transform.position
                                      + fwdRot * (pose.ItemPos + new Vector3(0f, POSE_HEIGHT_CM, POSE_FORWARD_CM) * 0.01f);
                    Vector3 hr = pose.HandR;
                    Vector3 hl = pose.HandL;
                    hr.x *= widen; hl.x *= widen;
                    Vector3 handR = itemPos + fwdRot * hr;
                    Vector3 handL = itemPos + fwdRot * hl;

                    if (w > 0f)
                    {
                        // Around the other's back: a little behind their chest,
                        // spread to both sides, a little lower.
                        Vector3 back = other + toTarget * (EMB_BACK_CM * 0.01f) + hipOffset;
                        float spread = EMB_SIDE_CM * 0.01f;
                        Vector3 embraceR = back + right * spread + Vector3.up * (EMB_RIGHT_UP_CM * 0.01f);
                        Vector3 embraceL = back - right * spread + Vector3.up * (EMB_LEFT_UP_CM * 0.01f);
                        // The hand targets follow the leaning upper body only when hand and head
                        // hang under it in the hierarchy.
                        if (tilt != 0f && h.Nested)
                        {
                            Quaternion tq = Quaternion.AngleAxis(-tilt, right);
                            Vector3 c0 = upper.transform.position;
                            embraceR = c0 + tq * (embraceR - c0);
                            embraceL = c0 + tq * (embraceL - c0);
                        }
                        // The hands go from the item pose to the back by the embrace blend alone.
                        handR = Vector3.Lerp(handR, embraceR, h.CloseBlend);
                        handL = Vector3.Lerp(handL, embraceL, h.CloseBlend);
                    }

                    r.IKHandTargetRight.position = handR;
                    r.IKHandTargetLeft.position = handL;
                    if (pose.HasRot)
                    {
                        r.IKHandTargetRight.rotation = Quaternion.LookRotation(fwdRot * pose.RFwd, fwdRot * pose.RUp);
                        r.IKHandTargetLeft.rotation = Quaternion.LookRotation(fwdRot * pose.LFwd, fwdRot * pose.LUp);
                    }
                    // Feel pulls the hands back to this distance.
                    h.Sep = Vector3.Distance(handR, handL);
                }

                if (w > 0f)
                {
                    // The upper body leans in.
                    if (tilt != 0f && upper != null) upper.transform.RotateAround(upper.transform.position, right, tilt);

                    // The head: tilted about the hug line, nodded in about the sideways line.
                    Bodypart head;
                    if (Body(c, BodypartType.Head, out head))
                    {
                        float headTilt = EMB_TILT_DEG * w;
                        float nod = EMB_NOD_DEG * w;
                        // The tilt is about the hug line, 40° × w, and the nod about the sideways
                        // line, 8° × w.
                        if (headTilt != 0f) head.transform.RotateAround(head.transform.position, toTarget, headTilt);
                        if (nod != 0f) head.transform.RotateAround(head.transform.position, right, nod);
                    }
                }

                pl.Feel(c, h, toTarget);
            }
            catch (Exception e)
            {
                Fail("ConfigureIK", e);
            }
        }

        // Is `part` a child of `on` in the hierarchy - then the hand targets are
        // turned together with `on`.
        static bool HangsOn(Character c, BodypartType part, Bodypart on)
        {
            Bodypart p;
            return Body(c, part, out p) && p.transform.IsChildOf(on.transform);
        }

        // The forces: the two hands pulled back to their pose distance, and my body
        // pulled towards the other - held at the embrace distance while close.
        void Feel(Character c, Hug h, Vector3 toTarget)
        {
            // No forces until the pose is at least half blended in.
            if (h.Blend < 0.5f) return;

            // The pose: the two hands drawn back together once they are pulled
            // further apart than the targets.
            Bodypart l, rg;
            if (h.OwnPose && CLASP_PCT > 0 && Body(c, BodypartType.Hand_L, out l) && Body(c, BodypartType.Hand_R, out rg))
            {
                Vector3 d = rg.Rig.position - l.Rig.position;
                float dist = d.magnitude;
                float over = dist - h.Sep;
                if (over > 0.03f && dist > 0.001f)
                {
                    // The pull only starts once the hands are more than 3 cm beyond the pose
                    // distance. It is 150 per metre over, capped at 50. For example, 10 cm over
                    // gives 15 m/s². It is applied equal and opposite to the two hands.
                    Vector3 f = d / dist * (Mathf.Min(CLASP_K * over, CLASP_MAX) * CLASP_PCT * 0.01f);
                    l.AddForce(f, ForceMode.Acceleration);
                    rg.AddForce(-f, ForceMode.Acceleration);
                }
            }

            // The pull towards the other, for my own character only.
            // Only my own scout is pulled, and only while the hug is active, not while it fades
            // out.
            if (!c.IsLocal || !h.Active || PULL_PCT <= 0) return;
            float pull;
            if (h.Close)
            {
                float want = Mathf.Max(5, EMB_DIST_CM) * 0.01f;
                float approach = 0f;
                Character.CharacterRefs tr = h.Target.refs;
                if (tr != null && tr.hip != null && tr.hip.Rig != null)
                    approach = Vector3.Dot(c.refs.hip.Rig.linearVelocity - tr.hip.Rig.linearVelocity, toTarget);
                // Spring towards the embrace distance, damped by how fast the two close in and
                // capped at ±HOLD_MAX. With a 0.36 m target, a 0.56 m gap and no closing speed,
                // this is 25 × 0.20 = 5 m/s² inwards. At 0.20 m it is -4, which pushes apart. A
                // positive approach means closing, so it is subtracted.
                float hold = Mathf.Clamp(HOLD_K * (h.Dist - want) - HOLD_DAMP * approach, -HOLD_MAX, HOLD_MAX);
                pull = hold * PULL_PCT * 0.01f;
            }
            else
            {
                // 0 at a gap of 0.5 m or less, 1 at 1.0 m or more. For example, 0.75 m gives 0.5,
                // and when both hug that makes 6 × 0.5 × 2 = 6 m/s².
                float near = Mathf.Clamp01((h.Dist - PULL_REST) / PULL_RANGE);
                pull = PULL_ACC * (PULL_PCT * 0.01f) * near * (Mutual(c, h) ? PULL_MUTUAL : 1f);
            }
            if (pull == 0f) return;

            Vector3 force = toTarget * pull;

            List<Bodypart> all = c.refs.ragdoll.partList;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null) all[i].AddForce(force, ForceMode.Acceleration);
        }

        // The arms follow the hand targets: the IK weights go up with the hug, and
        // the hand rotation weights are released as the two embrace - at once when
        // no item grips were found. Not while an item is held.
        static void HandleIKPostfix(CharacterAnimations __instance)
        {
            try
            {
                Character c = Hugs.Count == 0 ? null : CharOf(__instance);
                Hug h;
                if (!Running(c, out h)) return;
                // While an item is held, the game's own hand IK is left alone.
                if (c.data.currentItem != null) return;
                Character.CharacterRefs r = c.refs;
                if (r.ikRig == null || r.ikLeft == null || r.ikRight == null) return;

                float w = h.Blend;
                // Max only raises the game's own IK weights and never lowers them.
                r.ikRig.weight = Mathf.Max(r.ikRig.weight, w);
                r.ikLeft.weight = Mathf.Max(r.ikLeft.weight, w);
                r.ikRight.weight = Mathf.Max(r.ikRight.weight, w);

                Pose pose = Instance != null ? Instance._pose : null;
                // Without item grips there is no hand rotation to aim at, so the rotation weights
                // go to 0 from the start. With grips they go only as the embrace fades in.
                float release = pose != null && !pose.HasRot ? 1f : h.CloseBlend;
                if (release > 0f || h.RotSaved)
                {
                    // The game's weights are saved once, before the first change. As w falls, the
                    // lerp returns to them, and Restore writes them back.
                    if (!h.RotSaved)
                    {
                        h.RotL = r.ikLeft.data.targetRotationWeight;
                        h.RotR = r.ikRight.data.targetRotationWeight;
                        h.RotSaved = true;
                    }
                    r.ikLeft.data.targetRotationWeight = Mathf.Lerp(h.RotL, 0f, release * w);
                    r.ikRight.data.targetRotationWeight = Mathf.Lerp(h.RotR, 0f, release * w);
                }
            }
            catch (Exception e)
            {
                Fail("HandleIK", e);
            }
        }

        // The lean towards the other. Off once they have embraced as close as they can.
        static void AnimUpdatePostfix(CharacterAnimations __instance)
        {
            try
            {
                Character c = Hugs.Count == 0 ? null : CharOf(__instance);
                Hug h;
                if (!Running(c, out h)) return;
                int pct = POSE_LEAN_PCT;
                if (pct == 0) return;

                Animator a = c.refs.animator;
                if (a == null) return;

                if (!h.LeanChecked)
                {
                    h.LeanChecked = true;
                    // The parameter is looked up once per entry. The lean is skipped on an
                    // animator without it.
                    h.HasLean = HasParam(a, LEAN_HASH);
                }
                if (!h.HasLean) return;

                // Lean weight is 0 at a gap of 1.4 m or more and 1 at 0.7 m or less, with 0.5 at
                // 1.05 m. It fades out as the embrace blends in.
                float w = h.Blend * (1f - h.CloseBlend) * Mathf.InverseLerp(LEAN_FAR, LEAN_NEAR, h.Dist);
                if (w <= 0f) return;

                // This runs after the game's Update, so it moves the value the game just set part
                // of the way to 40 %, by w each frame.
                a.SetFloat(LEAN_HASH, Mathf.Lerp(a.GetFloat(LEAN_HASH), pct * 0.01f, w));
            }
            catch (Exception e)
            {
                Fail("lean", e);
            }
        }
    }
}
