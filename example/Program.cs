// Console host for trying the plug-in: one command per line on standard input.
using System;
using System.Globalization;
using System.Reflection;
using PeakTextChat;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Reads one command per line from standard input until input ends, printing each result or
    /// error; every command works on the room that Scene sets up and on the shared
    /// Character.AllCharacters list.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start, and again for any line whose first word is unknown or whose word
        /// count doesn't fit its command.
        /// </summary>
        private const string Help = "commands: chat <text> | look <name> | prompt | interact | remote <name> <key> <value> | move <name> <x> <y> <z> | dead <name> | leave | join | run <seconds> | show";

        public static void Main()
        {
            // Load has to come first, because Room clears the hovered entry on
            // Interaction.instance, and that is set only when Load's Interaction component wakes.
            Scene.Load();
            Scene.DefaultRoom();
            // Each view ID is the actor number times 1000 plus 1, so the default room prints Ana
            // as view 1001 and Dee as view 4001.
            Console.WriteLine("room: " + string.Join(", ", Character.AllCharacters.ConvertAll(c => c.refs.view.Owner.NickName + " (view " + c.refs.view.ViewID + ")")) + "; you are " + Character.localCharacter.refs.view.Owner.NickName);
            Console.WriteLine(Help);
            string line;
            // ReadLine gives null at end of input, which ends the program.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Execute(line.Trim());
                }
                catch (Exception ex)
                {
                    // A failing command, such as an unknown scout name or a number that doesn't
                    // parse, only prints its message, and the loop goes on with the next line.
                    Console.WriteLine("error: " + ex.Message);
                }
            }
        }

        private static Character Find(string name)
        {
            // Matches the nickname ignoring case and takes the first match; no match throws, and
            // Main reports it.
            return Character.AllCharacters.Find(c => string.Equals(c.refs.view.Owner.NickName, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no scout named " + name);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the system locale, so "1.5"
        /// always parses as one and a half.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static void Execute(string line)
        {
            // Empty entries are dropped, so "move  Ben 1 2 3" with a doubled space still gives
            // five words; an empty line gives no words and so the command "", which ends at the
            // help text.
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = word.Length > 0 ? word[0].ToLowerInvariant() : "";
            Character me = Character.localCharacter;
            // Null when nothing is hovered or the hovered component is of another type; prompt and
            // interact then fall through to the help text.
            CharacterInteractible hovered = Interaction.instance.currentHovered as CharacterInteractible;
            // Needs at least one character after "chat "; Substring(5) keeps the rest of the
            // trimmed line as typed, so "chat hello there" sends "hello there".
            if (command == "chat" && line.Length > 5)
            {
                TextChatManager.SendChatMessage(line.Substring(5));
            }
            else if (command == "look" && word.Length == 2)
            {
                // Besides turning the local scout, this makes the target the hovered interactible
                // that prompt and interact act on.
                Scene.Aim(Find(word[1]));
            }
            else if (command == "prompt" && hovered != null)
            {
                // Asks the hovered scout's interactible, with the local scout as the interactor.
                Console.WriteLine("prompt: \"" + hovered.GetInteractionText() + "\", interactible " + hovered.IsInteractible(me) + ", can be carried " + hovered.CanBeCarried());
            }
            else if (command == "interact" && hovered != null)
            {
                hovered.Interact(me);
            }
            else if (command == "remote" && word.Length == 4)
            {
                // The value is stored as an int, so "remote Ben khugs 1" leaves Ben's player with
                // khugs = 1, which show then lists.
                Scene.SetProperty(Find(word[1]), word[2], int.Parse(word[3], CultureInfo.InvariantCulture));
            }
            else if (command == "move" && word.Length == 5)
            {
                // Only the hip moves, not the scout's root; the 1 added to y matches the hip's
                // height above the root, so "move Ben 0 0 2" puts the hip at (0, 1, 2).
                Find(word[1]).refs.hip.transform.position = new Vector3(Number(word[2]), Number(word[3]) + 1f, Number(word[4]));
            }
            else if (command == "dead" && word.Length == 2)
            {
                // Sets only the flag; show then marks the scout as dead.
                Find(word[1]).data.dead = true;
            }
            else if (command == "leave" || command == "join")
            {
                // "join" sets InRoom to true and "leave" sets it to false.
                PhotonNetwork.InRoom = command == "join";
            }
            else if (command == "run" && word.Length == 2)
            {
                // Runs seconds / 0.02 frames, rounded, so "run 1" is 50 frames; Time.time grows by
                // 0.02 per frame and is printed as the total so far.
                Scene.Run(Number(word[1]));
                Console.WriteLine("time " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s");
            }
            else if (command == "show")
            {
                Show();
            }
            else
            {
                Console.WriteLine(Help);
            }
        }

        /// <summary>
        /// For each scout, prints the listed custom properties, IK weights, hand targets, hip
        /// position and velocity, and the colliders ignored against each other scout; then it
        /// prints two private camera fields.
        /// </summary>
        private static void Show()
        {
            foreach (Character c in Character.AllCharacters)
            {
                Character.CharacterRefs r = c.refs;
                var props = r.view.Owner.CustomProperties;
                string text = "";
                // Only these six keys are printed, in this order; other properties the player
                // holds don't appear.
                foreach (string key in new[] { "evrodor", "khugs", "khugy", "khho", "khhr", "khhl" })
                {
                    text += props.TryGetValue(key, out object value) ? " " + key + "=" + value : "";
                }
                // A scout holding none of the six keys shows "no properties".
                Console.WriteLine(r.view.Owner.NickName + (c.IsLocal ? " (you)" : "") + (c.data.dead ? " (dead)" : "") + ":" + (text.Length > 0 ? text : " no properties"));
                Console.WriteLine("  IK rig " + r.ikRig.weight.ToString("0.00") + ", right " + r.ikRight.weight.ToString("0.00") + " (rotation " + r.ikRight.data.targetRotationWeight.ToString("0.00")
                    + "), left " + r.ikLeft.weight.ToString("0.00") + " (rotation " + r.ikLeft.data.targetRotationWeight.ToString("0.00") + ")");
                Console.WriteLine("  hand targets right " + r.IKHandTargetRight.position + " left " + r.IKHandTargetLeft.position + "; hip " + r.hip.Rig.position + " velocity " + r.hip.Rig.linearVelocity);
                foreach (Character other in Character.AllCharacters)
                {
                    int ignored = IgnoredPairs(c, other);
                    // The instance ID test reports each pair of scouts once and skips a scout
                    // paired with itself; pairs with no ignored collisions print nothing.
                    if (other.GetInstanceID() > c.GetInstanceID() && ignored > 0)
                    {
                        Console.WriteLine("  colliders ignoring " + other.refs.view.Owner.NickName + "'s: " + ignored + " pairs");
                    }
                }
            }
            Console.WriteLine("camera: rocketing " + CameraField("isRocketing") + ", zoom " + CameraField("spectateZoom"));
        }

        /// <summary>
        /// Counts each collider pair, one collider from each scout, that physics is set to ignore,
        /// inactive colliders included; a scout fresh from Scene has nine body-part colliders, so
        /// two such scouts give at most 81 pairs.
        /// </summary>
        public static int IgnoredPairs(Character a, Character b)
        {
            int count = 0;
            foreach (Collider x in a.GetComponentsInChildren<Collider>(true))
            {
                foreach (Collider y in b.GetComponentsInChildren<Collider>(true))
                {
                    count += Physics.GetIgnoreCollision(x, y) ? 1 : 0;
                }
            }
            return count;
        }

        public static object CameraField(string name)
        {
            // isRocketing and spectateZoom are private in MainCameraMovement, so reflection reads
            // them from the camera that Load created; a name that isn't an instance field makes
            // GetField return null, and the call then throws.
            return typeof(MainCameraMovement).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Scene.Camera);
        }
    }
}
