/*
 * Declares the mod's settings and binds them to the BepInEx config file. Bind must run before any
 * entry is read, because the static fields stay null until then. The Webhook entries carry no
 * admin-only attribute. The Button entries are marked IsAdminOnly, and the Client entry only
 * affects local display.
 */
using BepInEx.Configuration;

namespace WebhookButtonMod
{
    internal static class ModConfig
    {
        /// <summary>
        /// Caps the rename prompt's input length and is also used to truncate labels in
        /// WebhookButton.SetText.
        /// </summary>
        public const int MaxLabelLength = 64;

        // [Webhook] — server only, not synced to clients
        public static ConfigEntry<string> WebhookUrl;
        public static ConfigEntry<string> SharedSecret;
        public static ConfigEntry<int> TimeoutSeconds;
        public static ConfigEntry<string> ServerName;

        // [Button] — synced (AdminOnly)
        public static ConfigEntry<float> CooldownSeconds;
        public static ConfigEntry<bool> RequireWardAccess;

        // [Client]
        public static ConfigEntry<bool> ShowResultMessages;

        /// <summary>
        /// Called once from Plugin.Awake before localization and networking are set up.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // ---- Webhook (server only) ----

            WebhookUrl = config.Bind("Webhook", "Url", "",
                "Endpoint the server POSTs to when any button is pressed. " +
                "Full URL with http:// or https://, e.g. https://example.com/valheim/button. Empty = buttons send nothing. " +
                "Server only, never synced to clients.");

            SharedSecret = config.Bind("Webhook", "SharedSecret", "",
                "Secret for the HMAC-SHA256 signature (X-Valheim-Signature header). Empty = requests are not signed. " +
                "Server only, never synced to clients.");

            // AcceptableValueRange limits the timeout to 1 to 60 seconds.
            TimeoutSeconds = config.Bind("Webhook", "TimeoutSeconds", 10,
                new ConfigDescription("HTTP request timeout in seconds.",
                    new AcceptableValueRange<int>(1, 60)));

            // freely chosen by the server admin, sent in the payload as server.name
            ServerName = config.Bind("Webhook", "ServerName", "",
                "Any server name, sent in the payload as server.name.");

            // ---- Button (synced from the server) ----

            CooldownSeconds = config.Bind("Button", "CooldownSeconds", 5f,
                new ConfigDescription("Cooldown of a single button in seconds, enforced by the server. Synced from the server.",
                    new AcceptableValueRange<float>(0f, 3600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Only gates pressing. WebhookButton checks ward access for renaming regardless of
            // this value.
            RequireWardAccess = config.Bind("Button", "RequireWardAccess", false,
                new ConfigDescription("Require ward access to PRESS a button. Renaming always requires it. Synced from the server.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // ---- Client ----

            ShowResultMessages = config.Bind("Client", "ShowResultMessages", true,
                "Show the result on screen (sent / cooldown / error).");
        }
    }
}
