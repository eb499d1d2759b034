// The plug-in is loaded once through the stand-in loader, as the example does; every test gets a
// new room of Ana (local), Ben, Cai and Dee from the example's builder and its own log.
using System;
using System.Collections.Generic;
using System.IO;
using Example;
using PeakTextChat;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class SceneTest
    {
        protected static readonly string LoadLog;
        private readonly StringWriter _log = new StringWriter();
        protected readonly Character Ana, Ben, Cai, Dee;

        static SceneTest()
        {
            var load = new StringWriter();
            Console.SetOut(load);
            Scene.Load();
            LoadLog = load.ToString();
        }

        protected SceneTest()
        {
            // Leaving the room ends whatever the last test left running; the clock moves past the
            // note's cool-down.
            PhotonNetwork.InRoom = false;
            Scene.Frame();
            Time.time += 10f;
            Console.SetOut(_log);
            List<Character> room = Scene.DefaultRoom();
            Ana = room[0];
            Ben = room[1];
            Cai = room[2];
            Dee = room[3];
        }

        protected string Log => _log.ToString();

        protected static void Chat(string text) => TextChatManager.SendChatMessage(text);

        protected static void Remote(Character c, string key, int value) => Scene.SetProperty(c, key, value);

        protected static object Property(Character c, string key)
        {
            return c.refs.view.Owner.CustomProperties.TryGetValue(key, out object value) ? value : null;
        }

        protected static int View(Character c) => c.refs.view.ViewID;

        protected static CharacterInteractible Hover(Character c)
        {
            Scene.Aim(c);
            return c.GetComponent<CharacterInteractible>();
        }

        /// <summary>Ben offers, Ana aims at him and types /hug, Ben hugs back.</summary>
        protected void Embrace()
        {
            Remote(Ben, "evrodor", -1);
            Scene.Run(0.1f);
            Hover(Ben);
            Chat("/hug");
            Remote(Ben, "evrodor", View(Ana));
            Scene.Run(1f);
        }
    }
}
