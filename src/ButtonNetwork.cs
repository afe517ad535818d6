using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static WebhookButtonMod.ModLocalization;

namespace WebhookButtonMod
{
    /// <summary>
    /// Distribution of button presses: client -> server -> HTTP -> response -> client.
    ///
    /// When the local game is the server, the press is handled directly as a coroutine on
    /// the plugin; otherwise it is sent to the server peer over the "press" RPC.
    /// </summary>
    internal static class ButtonNetwork
    {
        /// <summary>Sent first in every press; both sides must match.</summary>
        private const byte ProtocolVersion = 1;

        internal enum Status : byte { Sent, Cooldown, Disabled, Error, Invalid }

        private static CustomRPC s_rpc;
        // button ZDO id -> Time.realtimeSinceStartup of the last accepted press
        private static readonly Dictionary<string, float> s_lastPress = new Dictionary<string, float>();

        public static void Init()
        {
            s_rpc = NetworkManager.Instance.AddRPC("press", OnServerReceive, OnClientReceive);
        }

        /// <summary>Client side — works the same for a listen server (the local peer is the server) and a dedicated client.</summary>
        public static void SendPress(ZDOID buttonZdo, string playerName)
        {
            if (ZNet.instance == null) return;

            if (ZNet.instance.IsServer())
            {
                // The local game is the server: handle the press directly as a coroutine
                // on the plugin, without blocking the button's interaction.
                Plugin.Instance.StartCoroutine(HandlePress(ZDOMan.GetSessionID(), buttonZdo, playerName));
                return;
            }

            ZNetPeer p = ZNet.instance.GetServerPeer();
            if (p == null)
            {
                Plugin.Log.LogWarning("Not connected to a server, button press not sent");
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            pkg.Write(buttonZdo);
            pkg.Write(playerName ?? "");
            s_rpc.SendPackage(p.m_uid, pkg);
        }

        /// <summary>
        /// Client: incoming result of HandlePress, shown one frame later.
        /// </summary>
        private static IEnumerator OnClientReceive(long sender, ZPackage pkg)
        {
            yield return null;
            ReadAndShowResult(pkg);
        }

        /// <summary>Client side only: reads status + remaining cooldown + message and displays it.</summary>
        private static void ReadAndShowResult(ZPackage pkg)
        {
            byte status = pkg.ReadByte();
            float remaining = pkg.ReadSingle();
            string message = pkg.ReadString();

            ShowResult((Status)status, remaining, message);
        }

        /// <summary>Client side: shows the outcome as a HUD message.</summary>
        private static void ShowResult(Status status, float remaining, string message)
        {
            if (!ModConfig.ShowResultMessages.Value) return;

            string text;
            switch (status)
            {
                case Status.Sent: text = T("webhookbutton_sent"); break;
                case Status.Cooldown: text = string.Format(T("webhookbutton_cooldown"), Mathf.CeilToInt(remaining)); break;
                case Status.Disabled: text = T("webhookbutton_disabled"); break;
                case Status.Invalid: text = T("webhookbutton_invalid"); break;
                default: text = T("webhookbutton_error"); break;
            }

            // Sent: the server's message replaces the text. Otherwise it is appended.
            if (!string.IsNullOrEmpty(message))
                text = (status == Status.Sent) ? message : text + ": " + message;

            ShowMessage(text);
        }

        /// <summary>Centered message on the Valheim HUD.</summary>
        public static void ShowMessage(string text)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        /// <summary>
        /// Server: reads a press, rate limit + webhook call + reply to the client.
        /// The client presses the button that is in front of him — the server looks its
        /// identity up in its own, synced ZDO, so the client cannot choose the label.
        /// </summary>
        private static IEnumerator OnServerReceive(long sender, ZPackage pkg)
        {
            byte protocol = pkg.ReadByte();
            if (protocol != ProtocolVersion)
            {
                Plugin.Log.LogWarning($"Rejected button press from {sender}: protocol {protocol}, expected {ProtocolVersion}");
                yield break;
            }

            ZDOID buttonZdo = pkg.ReadZDOID();
            string clientPlayerName = pkg.ReadString();
            yield return HandlePress(sender, buttonZdo, clientPlayerName);
        }

        /// <summary>Server: validation + rate limit + webhook + response. Also launched via StartCoroutine for single player.</summary>
        private static IEnumerator HandlePress(long sender, ZDOID buttonZdo, string clientPlayerName)
        {
            yield return null;

            ZDO zdo = ZDOMan.instance.GetZDO(buttonZdo);
            if (zdo == null || zdo.GetPrefab() != ButtonPiece.PrefabName.GetStableHashCode())
            {
                Reply(sender, Status.Invalid, 0f, "");
                yield break;
            }

            string buttonId = zdo.GetString(WebhookButton.ZdoKeyId, "");
            if (string.IsNullOrEmpty(buttonId)) buttonId = buttonZdo.ToString();

            // rate limit per button instead of per player: cannot be routed around with several characters
            float cooldown = ModConfig.CooldownSeconds.Value;
            float now = Time.realtimeSinceStartup;
            if (cooldown > 0f && s_lastPress.TryGetValue(buttonId, out float last) && now - last < cooldown)
            {
                Reply(sender, Status.Cooldown, cooldown - (now - last), "");
                yield break;
            }

            if (string.IsNullOrWhiteSpace(ModConfig.WebhookUrl.Value))
            {
                Reply(sender, Status.Disabled, 0f, "");
                yield break;
            }

            s_lastPress[buttonId] = now;
            PruneCooldowns(now, cooldown);

            string playerName = clientPlayerName;
            string platformId = "";
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null)
            {
                // Server-side name wins whenever the server knows one.
                if (!string.IsNullOrEmpty(peer.m_playerName)) playerName = peer.m_playerName;
                try { platformId = peer.m_socket?.GetHostName() ?? ""; }
                catch { }
            }

            var evt = new PressEvent
            {
                ButtonId = buttonId,
                ButtonLabel = zdo.GetString(WebhookButton.ZdoKeyLabel, ""),
                ButtonZdoId = buttonZdo.ToString(),
                Position = zdo.GetPosition(),
                PlayerName = playerName,
                PlatformId = platformId,
                PeerId = sender
            };

            WebhookResult result = null;
            yield return WebhookSender.Send(evt, r => result = r);

            if (result != null && result.Success)
                Reply(sender, Status.Sent, 0f, result.PlayerMessage);
            else
                Reply(sender, Status.Error, 0f, result?.PlayerMessage ?? "");
        }

        /// <summary>
        /// Server reply. When the target is the local session, the result is shown
        /// directly instead of being sent.
        /// </summary>
        private static void Reply(long target, Status status, float remaining, string message)
        {
            if (target == ZDOMan.GetSessionID())
            {
                ShowResult(status, remaining, message);
                return;
            }

            var pkg = new ZPackage();
            pkg.Write((byte)status);
            pkg.Write(remaining);
            pkg.Write(message ?? "");
            s_rpc.SendPackage(target, pkg);
        }

        /// <summary>Rate limit map grows with every button that has ever been pressed; expired entries are dropped once it holds 512 or more.</summary>
        private static void PruneCooldowns(float now, float cooldown)
        {
            if (s_lastPress.Count < 512) return;
            var expired = new List<string>();
            foreach (var kv in s_lastPress)
                if (now - kv.Value >= cooldown) expired.Add(kv.Key);
            foreach (string k in expired) s_lastPress.Remove(k);
        }
    }
}
