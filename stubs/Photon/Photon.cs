// Stand-in for Photon PUN / Realtime (the game's networking). There is no server: this client is
// the whole room. Events and RPCs that the receivers include this client in are delivered to it at
// once. Written for this project from the calls its code makes, not Photon's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public static class PhotonNetwork
    {
        static readonly List<object> targets = new List<object>();

        /// <summary>Set by the host: in a room or not, and whether this client is the master.</summary>
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }

        internal static bool Includes(bool all, bool master) { return all || (master && IsMasterClient); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup r = raiseEventOptions != null ? raiseEventOptions.Receivers : ReceiverGroup.Others;
            if (!Includes(r == ReceiverGroup.All, r == ReceiverGroup.MasterClient)) return true;
            var e = new EventData { Code = eventCode, CustomData = eventContent };
            foreach (IOnEventCallback t in targets.OfType<IOnEventCallback>().ToArray()) t.OnEvent(e);
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static int lastViewId = 1000;
        public int ViewID { get; private set; }
        /// <summary>True for what this client owns; the host clears it for remote players.</summary>
        public bool IsMine { get; set; } = true;

        void Awake() { ViewID = ++lastViewId; }

        public static PhotonView Find(int viewID)
        {
            return FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);
        }

        /// <summary>Calls the named method on every script of this GameObject that has it.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.Includes(target == RpcTarget.All, target == RpcTarget.MasterClient)) return;
            foreach (MonoBehaviour m in GetComponents<MonoBehaviour>())
            {
                MethodInfo mi = m.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi != null) mi.Invoke(m, parameters);
            }
        }
    }
}
