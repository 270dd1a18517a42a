using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PEAKKILL
{
    // 房主功能：自身增强（无限血量 / 无视负面状态）与沙盒工具（飞天 / 加速 / 无限体力 / 传送），
    // 只作用于本机角色。由 RunGame.Tick 在房主端每帧调用。
    public static class HostTools
    {
        public static bool Invincible = false;
        public static bool IgnoreBuffs = false;
        public static bool Fly = false;
        public static float FlySpeed = 10f;
        public static bool Speed = false;
        public static float SpeedMul = 2f;
        public static bool InfiniteStam = false;
        private static float _lastClear = 0f;
        private static int _nextPlayer = -1;

        /// <summary>
        /// Sandbox tools work only for the master client, outside a round, while the host spectates.
        /// </summary>
        public static bool Available
        {
            get { return PhotonNetwork.IsMasterClient && !RunGame.Active && RunGame.HostSpectate; }
        }

        public static void Tick()
        {
            // A host who plays a running round gets no self buffs; they stay off until it ends.
            if (RunGame.Active && !RunGame.HostSpectate)
            {
                if (Invincible) { Invincible = false; ClearInvincible(); }
                IgnoreBuffs = false;
            }
            // A round start or a switch to playing turns the sandbox tools off.
            if (!Available && (Fly || Speed || InfiniteStam)) RestoreSandbox();

            Character me = Character.localCharacter;
            if (me == null || me.data == null) return;
            if (Invincible) me.data.invincible = true;
            if (IgnoreBuffs && Time.time - _lastClear >= 0.5f && me.refs != null && me.refs.afflictions != null)
            {
                _lastClear = Time.time;
                float[] arr = me.refs.afflictions.currentStatuses;
                for (int i = 0; i < arr.Length; i++) arr[i] = 0f;
            }
            if (!Available) return;

            // While flying the character's own walking stops, so it moves at FlySpeed alone.
            me.movementModifier = Fly ? 0f : (Speed ? SpeedMul : 1f);
            if (InfiniteStam) me.data.currentStamina = me.data.TotalStamina;
            if (Fly) FlyStep(me);
        }

        /// <summary>
        /// WASD along the camera, Space up, Ctrl down, at FlySpeed m/s.
        /// </summary>
        private static void FlyStep(Character me)
        {
            Transform view = Camera.main != null ? Camera.main.transform : me.transform;
            Vector3 dir = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) dir += view.forward;
            if (Input.GetKey(KeyCode.S)) dir -= view.forward;
            if (Input.GetKey(KeyCode.D)) dir += view.right;
            if (Input.GetKey(KeyCode.A)) dir -= view.right;
            if (Input.GetKey(KeyCode.Space)) dir += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl)) dir -= Vector3.up;
            if (dir.sqrMagnitude <= 0f) return;
            me.transform.position += dir.normalized * (FlySpeed * Time.deltaTime);
        }

        public static void ClearInvincible()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null) return;
            me.data.invincible = false;
        }

        public static void RestoreSandbox()
        {
            Fly = false; Speed = false; InfiniteStam = false;
            Character me = Character.localCharacter;
            if (me == null) return;
            me.movementModifier = 1f;
        }

        public static void TeleportToAim()
        {
            Character me = Character.localCharacter;
            Camera cam = Camera.main;
            if (me == null || cam == null) return;
            RaycastHit hit;
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit)) { RunGame.Status = "准星处没有地面，无法传送"; return; }
            me.transform.position = hit.point;
        }

        /// <summary>
        /// Each press moves the host beside the next player in turn.
        /// </summary>
        public static void TeleportToNextPlayer()
        {
            Character me = Character.localCharacter;
            if (me == null) return;
            List<Character> others = RunGame.RealPlayersPublic();
            others.Remove(me);
            if (others.Count == 0) { RunGame.Status = "没有可传送的玩家"; return; }
            _nextPlayer = (_nextPlayer + 1) % others.Count;
            me.transform.position = others[_nextPlayer].transform.position + new Vector3(1f, 0f, 0f);
        }
    }
}
