// Stand-in for the networking library (namespaces ExitGames.Client.Photon, Photon.Realtime,
// Photon.Pun), the game's link to its servers, which can't be had here. The host puts the local
// player in a room; a sent event is printed instead of going out, and the host hands incoming
// events to the registered callbacks, as the client does when one arrives.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; set; }
        public string NickName { get; set; }
        public bool IsLocal { get; set; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public Player Owner { get; set; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();

        public static bool InRoom { get; set; }
        public static Player[] PlayerList { get; set; } = new Player[0];

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            string payload = eventContent is int[] ints ? "[" + string.Join(", ", ints) + "]" : Convert.ToString(eventContent);
            string to = raiseEventOptions.TargetActors != null ? "actors " + string.Join(", ", raiseEventOptions.TargetActors) : raiseEventOptions.Receivers.ToString();
            Console.WriteLine("network: RaiseEvent " + eventCode + " " + payload + " to " + to);
            return true;
        }

        /// <summary>For the host: an event from another player arrives.</summary>
        public static void Receive(EventData photonEvent)
        {
            foreach (object t in targets.ToArray())
                if (t is IOnEventCallback callback) callback.OnEvent(photonEvent);
        }
    }
}
