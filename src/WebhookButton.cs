/*
 * Component on the button piece that lets a player press or rename it. The button's identity and
 * label are kept in its ZDO. Awake locates the cap and, on the owner only, gives the ZDO a random
 * id once. A plain use checks optional ward access and a local cooldown, plays a local press
 * animation and passes the ZDO id to ButtonNetwork.SendPress. The server then decides the real
 * outcome. Alt-use opens a text prompt whose result arrives in SetText, which trims, truncates and
 * stores the label.
 */
using System;
using System.Collections;
using UnityEngine;

namespace WebhookButtonMod
{
    /// <summary>
    /// The button piece: Hover -> Hoverable, use -> Interactable, rename -> TextReceiver.
    /// Identity (uuid) and label live in the ZDO so the piece syncs to every client and a
    /// press keeps identifying the same button across the network.
    /// </summary>
    public class WebhookButton : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// ZDO keys also read on the server by ButtonNetwork: the id keys the per-button cooldown,
        /// and the label goes into the press event.
        /// </summary>
        public const string ZdoKeyId = "webhookbutton_id";
        public const string ZdoKeyLabel = "webhookbutton_label";

        /// <summary>
        /// The cap moves 0.02 units back along local z, taking 0.08 seconds each way.
        /// </summary>
        private const float PressDepth = 0.02f;
        private const float PressTime = 0.08f;

        /// <summary>
        /// Assigned on the prefab by ButtonPiece.Setup. Awake falls back to finding the child named
        /// CapName.
        /// </summary>
        public Transform m_cap;

        private ZNetView m_nview;
        /// <summary>
        /// Rest position captured in Awake, so each animation returns the cap to the same spot.
        /// </summary>
        private Vector3 m_capRest;
        /// <summary>
        /// Measured in Time.time. It only drives the hover text and a local refusal, not the
        /// server's limit.
        /// </summary>
        private float m_localNextPress;
        private Coroutine m_anim;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_cap == null) m_cap = transform.Find(ButtonPiece.CapName);
            if (m_cap != null) m_capRest = m_cap.localPosition;

            if (m_nview == null || m_nview.GetZDO() == null) return;
            // Only the owner writes the id, and only when it is empty, so a button keeps one id
            // across loads. The "N" format gives 32 hex digits without hyphens.
            if (m_nview.IsOwner() && string.IsNullOrEmpty(m_nview.GetZDO().GetString(ZdoKeyId, "")))
                m_nview.GetZDO().Set(ZdoKeyId, Guid.NewGuid().ToString("N"));
        }

        private bool IsValid => m_nview != null && m_nview.IsValid();

        public string GetLabel()
        {
            if (!IsValid) return "";
            return m_nview.GetZDO().GetString(ZdoKeyLabel, "");
        }

        public string GetHoverName()
        {
            string label = GetLabel();
            return string.IsNullOrEmpty(label) ? Localization.instance.Localize("$webhookbutton_name") : label;
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!IsValid) return "";

            string text = GetHoverName()
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $webhookbutton_press"
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $webhookbutton_rename";

            // For example, 2.3 seconds left rounds up through CeilToInt to "Wait 3s".
            float remaining = m_localNextPress - Time.time;
            if (remaining > 0f)
                text += "\n<color=grey>" + string.Format(ModLocalization.T("webhookbutton_cooldown"), Mathf.CeilToInt(remaining)) + "</color>";

            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsValid) return false;

            if (alt)
            {
                // Returning true even when access is denied marks the interaction as handled.
                if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
                TextInput.instance.RequestText(this, "$webhookbutton_rename_topic", ModConfig.MaxLabelLength);
                return true;
            }

            if (ModConfig.RequireWardAccess.Value && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            // the client-side cooldown is only to show the hover text — the server answers anyway
            float remaining = m_localNextPress - Time.time;
            if (remaining > 0f)
            {
                ButtonNetwork.ShowMessage(string.Format(ModLocalization.T("webhookbutton_cooldown"), Mathf.CeilToInt(remaining)));
                return true;
            }
            // With a 5 second cooldown and a press at Time.time 100, the next local press is
            // allowed from 105.
            m_localNextPress = Time.time + ModConfig.CooldownSeconds.Value;

            PlayPressAnimation();
            string playerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            // Only the ZDO id is sent. The server looks the button up in its own ZDO and replaces
            // the name with the peer's name when it knows one.
            ButtonNetwork.SendPress(m_nview.GetZDO().m_uid, playerName);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // TextReceiver — rename
        public string GetText() => GetLabel();

        public void SetText(string text)
        {
            if (!IsValid || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;

            text = (text ?? "").Trim();
            // For example, a 70-character trimmed text keeps its first 64 characters.
            if (text.Length > ModConfig.MaxLabelLength) text = text.Substring(0, ModConfig.MaxLabelLength);

            // Ownership is claimed before the Set, so this peer writes the label that gets synced.
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(ZdoKeyLabel, text);
        }

        /// <summary>
        /// Visual feedback: the red cap goes down and comes back up. Purely local,
        /// no network traffic.
        /// </summary>
        private void PlayPressAnimation()
        {
            if (m_cap == null) return;
            // A new press stops a running animation and restarts it from the cap's current
            // position.
            if (m_anim != null) StopCoroutine(m_anim);
            m_anim = StartCoroutine(PressAnimation());
        }

        private IEnumerator PressAnimation()
        {
            Vector3 pressed = m_capRest - new Vector3(0f, 0f, PressDepth);
            // The lerp fraction t / PressTime can stop short of 1, so the cap is snapped back to
            // rest after the second loop.
            for (float t = 0f; t < PressTime; t += Time.deltaTime)
            {
                m_cap.localPosition = Vector3.Lerp(m_capRest, pressed, t / PressTime);
                yield return null;
            }
            yield return new WaitForSeconds(0.1f);
            for (float t = 0f; t < PressTime; t += Time.deltaTime)
            {
                m_cap.localPosition = Vector3.Lerp(pressed, m_capRest, t / PressTime);
                yield return null;
            }
            m_cap.localPosition = m_capRest;
            m_anim = null;
        }
    }
}
