using UnityEngine;

namespace WebhookButtonMod
{
    /// <summary>One button press. Made by the server when it gets the client's request.</summary>
    internal class PressEvent
    {
        public string ButtonId;
        public string ButtonLabel;
        public string ButtonZdoId;
        public Vector3 Position;
        public string PlayerName;
        public string PlatformId;
        public long PeerId;
    }
}
