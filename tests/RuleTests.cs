// The rules the jobs rest on: chat-command matching, refusals, target picking and group places.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RuleTests : SceneTest
    {
        [Fact]
        public void ChatCommandsAreConsumedOnlyAsWholeWords()
        {
            // Near-miss words, an empty line and plain text must all pass to chat unchanged and
            // start nothing. The empty line shows as an empty chat message.
            Chat("/hugs");
            Chat("/holdhandsx");
            Chat("");
            Chat("hello");
            Assert.Contains("[chat] Ana: /hugs", Log);
            Assert.Contains("[chat] Ana: /holdhandsx", Log);
            Assert.Contains("[chat] Ana: \n", Log);
            Assert.Contains("[chat] Ana: hello", Log);
            Assert.Null(Property(Ana, "evrodor"));
            Assert.Null(Property(Ana, "khho"));

            // A command followed by a space and more words, or typed in upper case with trailing
            // spaces, still counts. Consumed commands are not sent to chat, so only the two near
            // misses leave an "Ana: /" line.
            Chat("/holdhands x");
            Assert.Equal(1, Property(Ana, "khho"));
            Chat("/grouphug");
            Assert.Equal(-2, Property(Ana, "evrodor"));
            Chat("/HUG  ");
            Assert.Contains("hug end: /hug typed again", Log);
            Assert.Equal(2, Regex.Matches(Log, @"\[chat\] Ana: /").Count);
        }

        [Fact]
        public void HugIsRefusedWhenDeadPassedOutOutsideARoomOrTheGroupIsFull()
        {
            // Each state is set for one /hug and cleared again, so every refusal reason is logged
            // once and evrodor stays unset.
            Ana.data.dead = true;
            Chat("/hug");
            Ana.data.dead = false;
            Ana.data.passedOut = true;
            Chat("/hug");
            Ana.data.passedOut = false;
            PhotonNetwork.InRoom = false;
            Chat("/hug");
            Assert.Contains("/hug: not started - dead", Log);
            Assert.Contains("/hug: not started - passed out", Log);
            Assert.Contains("/hug: not in a lobby - nothing started", Log);
            Assert.Null(Property(Ana, "evrodor"));

            // Ben stands 1.2 ahead of Ana, and twenty more scouts ring him a unit away at 18
            // degree steps (20 × 18 = 360). They take places 0 to 19 of his group hug, and Ana's
            // /hug then gives plain open arms, -1, instead of joining him.
            var scouts = new List<(string, Vector3)> { ("Ana", Vector3.zero), ("Ben", new Vector3(0f, 0f, 1.2f)) };
            for (int i = 0; i < 20; i++)
            {
                scouts.Add(("M" + i, new Vector3(0f, 0f, 1.2f) + Quaternion.Euler(0f, i * 18f, 0f) * Vector3.forward));
            }
            List<Character> room = Scene.Room(scouts.ToArray());
            Character ben = room[1];
            Remote(ben, "khugy", 0);
            Remote(ben, "evrodor", -2);
            for (int i = 0; i < 20; i++)
            {
                Remote(room[i + 2], "khugs", i);
                Remote(room[i + 2], "evrodor", View(ben));
            }
            Scene.Run(0.1f);
            Chat("/hug");
            Assert.Equal(-1, Property(room[0], "evrodor"));
        }

        /// <summary>Ana faces the direction, types /hug and ends it again; returns what she hugged.</summary>
        private object HugFacing(Vector3 direction)
        {
            // Ana looks from her head along the direction, and ending the hug at once leaves
            // nothing running for the next call.
            Scene.Look(Ana, Ana.Head + direction);
            Chat("/hug");
            object target = Property(Ana, "evrodor");
            Chat("/hug");
            return target;
        }

        [Fact]
        public void TheTargetIsPickedInTheLookConeOrNearbyOrNobody()
        {
            // Dee's open arms alone are not taken while Ana faces along -z, so she opens her arms
            // with no target.
            Remote(Dee, "evrodor", -1);
            Scene.Run(0.1f);
            Assert.Equal(-1, HugFacing(-Vector3.forward));

            Remote(Ben, "evrodor", -1);
            Scene.Run(0.1f);
            // Once Ben also offers, facing -z picks Ben, while facing Dee picks Dee.
            Assert.Equal(View(Ben), HugFacing(-Vector3.forward));
            Assert.Equal(View(Dee), HugFacing(Dee.Head - Ana.Head));

            // A scout already hugging Ana wins over Ben's offer when she faces -z.
            Remote(Cai, "evrodor", View(Ana));
            Scene.Run(0.1f);
            Assert.Equal(View(Cai), HugFacing(-Vector3.forward));
        }

        [Fact]
        public void AJoinerTakesTheFreePlaceFacingItAndSkipsOneTaken()
        {
            Remote(Ben, "khugy", 0);
            Remote(Ben, "evrodor", -2);
            Scene.Run(0.1f);
            // Interacting with Ben's group hug puts Ana in place 2, and /hug then leaves it. With
            // Cai now in place 2, she is given place 1 instead.
            Hover(Ben).Interact(Ana);
            Assert.Equal(2, Property(Ana, "khugs"));
            Chat("/hug");

            Remote(Cai, "khugs", 2);
            Remote(Cai, "evrodor", View(Ben));
            Scene.Run(0.1f);
            Hover(Ben).Interact(Ana);
            Assert.Equal(1, Property(Ana, "khugs"));
        }
    }
}
