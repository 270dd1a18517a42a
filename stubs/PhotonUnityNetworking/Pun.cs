// Stand-in for the network's Photon.Pun layer. There is no server: an RPC for all runs its
// [PunRPC] method here at once, and every RPC that would go to the other players reaches the
// Sent hook (the example prints it). An RPC that comes from another player is handed to a view
// with Receive. Only the members that the plugin, the example and the tests call.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All = 0, Others = 1 }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player { IsMasterClient = true };
        public static Room CurrentRoom { get; set; }
        /// <summary>Called with the view, the method and the arguments of each RPC that goes to the others.</summary>
        public static event Action<PhotonView, string, object[]> Sent;

        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static bool InRoom => CurrentRoom != null;

        /// <summary>"0_Items/X" makes an object named "X(Clone)" at the position, with a PhotonView and an Item.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject go = new GameObject(prefabName.Substring(prefabName.LastIndexOf('/') + 1) + "(Clone)");
            go.transform.position = position;
            go.AddComponent<PhotonView>();
            // Every prefab under 0_Items is an item of the game.
            go.AddComponent(Type.GetType("Item, Assembly-CSharp", true));
            return go;
        }

        public static void Destroy(GameObject targetGo) { UnityEngine.Object.Destroy(targetGo); }

        internal static void Send(PhotonView view, string methodName, object[] parameters) { Sent?.Invoke(view, methodName, parameters); }
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All) Receive(methodName, PhotonNetwork.LocalPlayer, parameters);
            PhotonNetwork.Send(this, methodName, parameters);
        }

        /// <summary>Runs the [PunRPC] methods of that name on this view's object, as sent by the sender.</summary>
        public void Receive(string methodName, Player sender, params object[] parameters)
        {
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    bool withInfo = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    m.Invoke(mb, withInfo ? parameters.Concat(new object[] { new PhotonMessageInfo(sender) }).ToArray() : parameters);
                }
        }
    }
}
