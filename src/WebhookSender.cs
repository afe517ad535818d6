/*
 * Turns one press event into a JSON body, POSTs it with UnityWebRequest as a coroutine step, and
 * hands a WebhookResult to the caller's callback once the request has finished or failed. URL,
 * timeout and secret are read from ModConfig on every call, so changed settings apply to the next
 * press. When a secret is set, the same body bytes that are uploaded are HMAC-signed and sent as
 * lowercase hex in a header, so a receiver can check the raw body.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Networking;

namespace WebhookButtonMod
{
    /// <summary>
    /// Server side: POSTs one press as JSON to the configured webhook, signed with HMAC-SHA256
    /// when a shared secret is set, and hands the outcome to the caller.
    /// </summary>
    internal static class WebhookSender
    {
        public const string SignatureHeader = "X-Valheim-Signature";

        /// <summary>
        /// Must run as a coroutine; done is called once, after the response or failure, with the
        /// request already disposed.
        /// </summary>
        public static IEnumerator Send(PressEvent evt, Action<WebhookResult> done)
        {
            string url = ModConfig.WebhookUrl.Value;
            // The body is built once and used both for the upload and for the signature, so the
            // signature matches the bytes on the wire.
            byte[] body = Encoding.UTF8.GetBytes(BuildJson(evt));
            var result = new WebhookResult();

            using (var request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(body);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = ModConfig.TimeoutSeconds.Value;

                string secret = ModConfig.SharedSecret.Value;
                if (!string.IsNullOrEmpty(secret))
                    request.SetRequestHeader(SignatureHeader, Sign(body, secret));

                yield return request.SendWebRequest();

                result.StatusCode = request.responseCode;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    result.Success = true;
                    // A successful reply's trimmed body becomes the player's message; an empty
                    // body gives an empty message.
                    result.PlayerMessage = (request.downloadHandler.text ?? "").Trim();
                }
                else
                {
                    result.Error = request.error;
                    // HTTP error: the status code; no response at all: the error text
                    result.PlayerMessage = request.result == UnityWebRequest.Result.ProtocolError ? "HTTP " + request.responseCode : request.error;
                    Plugin.Log.LogWarning($"Webhook to {url} failed: {request.error}");
                }
            }

            done(result);
        }

        /// <summary>The payload: server, button and player of the press.</summary>
        private static string BuildJson(PressEvent evt)
        {
            return new JsonWriter()
                .BeginObject()
                    .Key("server").BeginObject()
                        .Prop("name", ModConfig.ServerName.Value)
                    .EndObject()
                    .Key("button").BeginObject()
                        .Prop("id", evt.ButtonId)
                        .Prop("label", evt.ButtonLabel)
                        .Prop("zdoId", evt.ButtonZdoId)
                        .Key("position").BeginObject()
                            .Prop("x", evt.Position.x)
                            .Prop("y", evt.Position.y)
                            .Prop("z", evt.Position.z)
                        .EndObject()
                    .EndObject()
                    .Key("player").BeginObject()
                        .Prop("name", evt.PlayerName)
                        .Prop("platformId", evt.PlatformId)
                        .Prop("peerId", evt.PeerId)
                    .EndObject()
                .EndObject()
                .ToString();
        }

        /// <summary>Lowercase hex HMAC-SHA256 of the body bytes.</summary>
        private static string Sign(byte[] body, string secret)
        {
            // The 32-byte hash becomes 64 hex characters: BitConverter gives dash-separated
            // uppercase pairs such as AB-CD, which lose their dashes and are lowercased.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return BitConverter.ToString(hmac.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
        }
    }
}
