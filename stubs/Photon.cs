// Stand-in for the networking library (namespaces ExitGames.Client.Photon, Photon.Realtime and
// Photon.Pun). There is no server: one room is held in this process, and a player's custom
// properties are stored where every client in the process reads them.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the values in; a null value removes its key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> entry in propertiesToSet)
            {
                if (entry.Value == null)
                {
                    CustomProperties.Remove(entry.Key);
                }
                else
                {
                    CustomProperties[entry.Key] = entry.Value;
                }
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;
    using UnityEngine;

    /// <summary>The one room of this process: whether the local player is in it, and who that is.</summary>
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }
    }
}
