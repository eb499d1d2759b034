// Stand-in for the text-chat plug-in that the plug-in finds by type name (namespace
// PeakTextChat): sending a line shows it in the display, and the display writes each message to
// standard output as "[chat] ...".
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace PeakTextChat
{
    public class TextChatManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendChatMessage(string message)
        {
            string from = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.NickName : "?";
            TextChatDisplay.instance?.AddMessage(from + ": " + message);
        }
    }

    public class TextChatDisplay : MonoBehaviour
    {
        public static TextChatDisplay instance;

        private void Awake()
        {
            instance = this;
        }

        public void AddMessage(string message)
        {
            Console.WriteLine("[chat] " + message);
        }
    }
}
