// One test for each job of the plug-in, numbered as in the example's list.
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JobTests : SceneTest
    {
        [Fact]
        public void Job1_LoadPatchesAllHooksAndTheChatSend()
        {
            // The count of patched hooks must equal the total, and the chat send hook is reported
            // in a line of its own.
            Assert.Contains("[EVRODOR] RalraVik 1.8.4 loaded - hooks 9 of 9", LoadLog);
            Assert.Contains("PeakTextChat hook ok", LoadLog);
        }

        [Fact]
        public void Job2_HugOpensTheArmsHugsTheAimedScoutAndEndsWhenTypedAgain()
        {
            // With nobody aimed at, /hug publishes -1 in evrodor, the open-arms state, and typing
            // it again ends that state.
            Chat("/hug");
            Assert.Equal(-1, Property(Ana, "evrodor"));
            Assert.Contains("hug start: open arms", Log);
            Chat("/hug");
            Assert.Contains("hug end: /hug typed again", Log);

            // Ben's -1 is an offer of open arms. The run lets Ana's side read it before she aims
            // at him, and her /hug then stores his view id as the target instead of -1.
            Remote(Ben, "evrodor", -1);
            Scene.Run(0.1f);
            Hover(Ben);
            Chat("/hug");
            Assert.Equal(View(Ben), Property(Ana, "evrodor"));
            Assert.Contains("hug start: -> Ben (/hug)", Log);
        }

        [Fact]
        public void Job3_GroupHugOpensACentreWhereRemoteScoutsTakePlaces()
        {
            // -2 marks Ana as the centre of a group hug, and khugy must be published along with
            // it.
            Chat("/grouphug");
            Assert.Equal(-2, Property(Ana, "evrodor"));
            Assert.NotNull(Property(Ana, "khugy"));
            // Each joiner names a place in khugs and Ana's view in evrodor. The expected log ties
            // place 0 to the front and place 1 to the right.
            Remote(Ben, "khugs", 0);
            Remote(Ben, "evrodor", View(Ana));
            Remote(Cai, "khugs", 1);
            Remote(Cai, "evrodor", View(Ana));
            Scene.Run(0.5f);
            Assert.Contains("Ben hugs Ana (group hug, front side)", Log);
            Assert.Contains("group hug: 2 in (front Ben, right Cai)", Log);
        }

        [Fact]
        public void Job4_HoldHandsHoldsOutAHandOrTakesTheOfferedOneAndGrips()
        {
            // khho 1 is a hand held out. The second /holdhands withdraws it, so the next part
            // starts with no offer.
            Chat("/holdhands");
            Assert.Equal(1, Property(Ana, "khho"));
            Assert.Contains("hold hands: hand held out", Log);
            Chat("/holdhands");

            Remote(Ben, "khho", 1);
            Scene.Run(0.1f);
            Assert.Contains("Ben holds out a hand", Log);
            Hover(Ben);
            // The finger's animated rotation is saved before the grip so the final check can tell
            // that the grip turned it.
            Transform finger = Ana.GetComponentsInChildren<Transform>(true).First(t => t.name == "Index1_L");
            Quaternion animated = finger.localRotation;
            // Taking Ben's offered hand clears Ana's own offer to 0 and stores Ben's view in khhl,
            // her left hand, while Ben answers with Ana's view in khhr.
            Chat("/holdhands");
            Assert.Equal(0, Property(Ana, "khho"));
            Assert.Equal(View(Ben), Property(Ana, "khhl"));
            Assert.Contains("hold hands: my left hand -> Ben (/holdhands)", Log);
            Remote(Ben, "khhr", View(Ana));
            Scene.Run(1f);
            Assert.Contains("Ben takes Ana by the right hand", Log);
            Assert.True(Ana.refs.ikLeft.weight > 0.9f);
            // The dot of two unit quaternions is the cosine of half the angle between them. Below
            // 0.999 therefore means the finger turned by more than about 5 degrees (2 × acos 0.999
            // ≈ 0.089 rad).
            Assert.True(Quaternion.Dot(animated, finger.localRotation) < 0.999f);
        }

        [Fact]
        public void Job5_ThePromptNamesTheOfferAndInteractStartsIt()
        {
            // Each remote scout publishes a different offer: Ben open arms, Cai a group hug centre
            // and Dee a held-out hand. The run lets Ana's side read them before the prompts are
            // checked.
            Remote(Ben, "evrodor", -1);
            Remote(Cai, "evrodor", -2);
            Remote(Cai, "khugy", 0);
            Remote(Dee, "khho", 1);
            Scene.Run(0.1f);
            Assert.Equal("Group hug Cai", Hover(Cai).GetInteractionText());
            Assert.Equal("Hold hands with Dee", Hover(Dee).GetInteractionText());
            CharacterInteractible ben = Hover(Ben);
            Assert.Equal("Hug Ben", ben.GetInteractionText());
            Assert.True(ben.IsInteractible(Ana));
            Assert.False(ben.CanBeCarried());
            ben.Interact(Ana);
            Assert.Equal(View(Ben), Property(Ana, "evrodor"));
            Assert.Contains("hug start: -> Ben (prompt)", Log);
        }

        [Fact]
        public void Job6_ARemoteHugIsReadAndTheChatLineShowsOncePerFiveSeconds()
        {
            const string line = @"\[chat\] .*Ben is coming in with a hug";
            Remote(Ben, "evrodor", View(Ana));
            Scene.Run(0.1f);
            Assert.Contains("Ben hugs Ana", Log);
            // The first offer writes the chat line. The second comes about 0.2 s later and must be
            // suppressed, hence a single match. After a 5 s wait, the third offer, about 5.3 s
            // after the first, writes it again.
            Remote(Ben, "evrodor", 0);
            Scene.Run(0.1f);
            Remote(Ben, "evrodor", View(Ana));
            Scene.Run(0.1f);
            Assert.Single(Regex.Matches(Log, line));
            Remote(Ben, "evrodor", 0);
            Scene.Run(5f);
            Remote(Ben, "evrodor", View(Ana));
            Scene.Run(0.1f);
            Assert.Equal(2, Regex.Matches(Log, line).Count);
        }

        [Fact]
        public void Job7_TheEmbracePosesTheArmsPullsTheBodiesAndIgnoresTheirCollisions()
        {
            Scene.Run(0.1f);
            // The idle right-hand target is read after a short run so the embrace's move of it can
            // be measured, and it must exceed 0.3 units.
            Vector3 idle = Ana.refs.IKHandTargetRight.position;
            Embrace();
            Assert.Contains("embrace on: Ben + Ana", Log);
            Assert.Equal(1f, Ana.refs.ikRig.weight, 2);
            Assert.Equal(1f, Ana.refs.ikRight.weight, 2);
            Assert.Equal(1f, Ana.refs.ikLeft.weight, 2);
            Assert.True(Vector3.Distance(idle, Ana.refs.IKHandTargetRight.position) > 0.3f);
            Assert.True(Ana.refs.hip.Rig.linearVelocity.z > 0.05f);
            // The test expects Program.IgnoredPairs to report 81 pairs of their colliders ignored
            // during the embrace and none after it ends.
            Assert.Equal(81, Program.IgnoredPairs(Ana, Ben));

            // Ending the hug must reverse the pull within 0.2 s, with the hip moving along -z.
            // Within 3 s more, the embrace is off, collisions are restored and the rig weight is
            // back to zero.
            Chat("/hug");
            Scene.Run(0.2f);
            Assert.True(Ana.refs.hip.Rig.linearVelocity.z < -0.1f);
            Scene.Run(3f);
            Assert.Contains("embrace off: Ben + Ana - their bodies collide again", Log);
            Assert.Equal(0, Program.IgnoredPairs(Ana, Ben));
            Assert.Equal(0f, Ana.refs.ikRig.weight, 2);
        }

        [Fact]
        public void Job8_TheCameraIsPulledBackDuringTheHugAndRestoredAfter()
        {
            Embrace();
            // During the embrace the camera is expected in its rocketing state with a spectate
            // zoom of 2.5, and the hug's end must switch rocketing off.
            Assert.Equal(true, Program.CameraField("isRocketing"));
            Assert.Equal(2.5f, Program.CameraField("spectateZoom"));
            Chat("/hug");
            Scene.Run(0.1f);
            Assert.Contains("camera: back to normal", Log);
            Assert.Equal(false, Program.CameraField("isRocketing"));
        }

        [Fact]
        public void Job9_AHugEndsOnItsTimeOutAndOnLeavingTheRoom()
        {
            Embrace();
            Scene.Run(11.5f);
            Assert.Contains("hug end: time is up (12 s)", Log);

            Embrace();
            // Leaving the room with an embrace running must end it within a single frame and
            // restore collisions between the two scouts.
            PhotonNetwork.InRoom = false;
            Scene.Frame();
            Assert.Contains("1 embrace(s) ended - bodies collide again (left the lobby)", Log);
            Assert.Equal(0, Program.IgnoredPairs(Ana, Ben));
        }
    }
}
