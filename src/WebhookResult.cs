namespace WebhookButtonMod
{
    /// <summary>Result of a webhook request: success or not and the response to the client.</summary>
    internal class WebhookResult
    {
        /// <summary>True when the webhook call succeeded.</summary>
        public bool Success;

        /// <summary>HTTP status, 0 for none.</summary>
        public long StatusCode;

        /// <summary>Text shown to the player in the in-game message.</summary>
        public string PlayerMessage = "";

        /// <summary>Error description when the call failed.</summary>
        public string Error;
    }
}
