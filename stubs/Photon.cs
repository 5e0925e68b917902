// Stand-in for the Photon PUN network (Photon.Pun, Photon.Realtime): several clients in one process.
// Each networked object has one copy per client, its copies sharing one ViewID; an RPC calls the
// [PunRPC] method at once on the target clients' copies. No queue, serialisation or lag.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>
    /// A client in the room.
    /// </summary>
    public class Player { }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom;
        /// <summary>
        /// The client whose copies the host's part is building; a new PhotonView lives on it.
        /// </summary>
        public static Player LocalPlayer = new Player();
        public static Player MasterClient = LocalPlayer;
        /// <summary>
        /// The clients of one process share one clock.
        /// </summary>
        public static double Time => UnityEngine.Time.unscaledTime;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;
        public Player Sender { get; }
    }

    public enum RpcTarget { Others }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView view;
        public PhotonView photonView => view ??= GetComponent<PhotonView>();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        /// <summary>
        /// The client this copy lives on.
        /// </summary>
        public readonly Player Client = PhotonNetwork.LocalPlayer;

        /// <summary>
        /// Mine where this client owns the view, or where the view has no owner and this client is
        /// the master.
        /// </summary>
        public bool IsMine => Owner == null ? Client == PhotonNetwork.MasterClient : Owner == Client;

        public void RPC(string methodName, Player target, params object[] parameters) =>
            Send(methodName, parameters, view => view.Client == target);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            Send(methodName, parameters, view => view.Client != Client);

        void Send(string methodName, object[] parameters, Func<PhotonView, bool> receives)
        {
            if (!PhotonNetwork.InRoom) return;
            object[] withInfo = parameters.Append(new PhotonMessageInfo(Client)).ToArray();
            foreach (PhotonView view in FindObjectsOfType<PhotonView>())
            {
                if (view.ViewID != ViewID || !receives(view)) continue;
                foreach (MonoBehaviour behaviour in view.GetComponents<MonoBehaviour>())
                {
                    MethodInfo method = behaviour.GetType().GetMethod(methodName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null || !method.IsDefined(typeof(PunRPC))) continue;
                    method.Invoke(behaviour, method.GetParameters().Length == withInfo.Length ? withInfo : parameters);
                }
            }
        }
    }
}
