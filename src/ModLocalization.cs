/*
 * Registers English and Polish text under the mod's keys with Jotunn's localization, and offers T
 * to resolve a key at runtime. Register must run before any key is shown. Plugin.Awake calls it
 * before the piece, hover text or result messages can use the keys. Both tables define the same
 * ten keys, so a new key has to be added to each language.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace WebhookButtonMod
{
    /// <summary>
    /// Texts from the mod's own localization. Add new languages with
    /// LocalizationManager.Instance.GetLocalization().AddTranslation(lang, dict).
    /// </summary>
    internal static class ModLocalization
    {
        public static void Register()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();

            // The cooldown entry keeps a {0} placeholder, which callers fill through string.Format
            // with a whole number of seconds.
            loc.AddTranslation("English", new Dictionary<string, string>
            {
                { "webhookbutton_name", "Webhook button" },
                { "webhookbutton_desc", "Press it to notify the outside world." },
                { "webhookbutton_press", "Press" },
                { "webhookbutton_rename", "Rename" },
                { "webhookbutton_rename_topic", "Button name" },
                { "webhookbutton_sent", "Sent" },
                { "webhookbutton_cooldown", "Wait {0}s" },
                { "webhookbutton_disabled", "No webhook configured on the server" },
                { "webhookbutton_error", "Webhook error" },
                { "webhookbutton_invalid", "Unknown button" },
            });

            loc.AddTranslation("Polish", new Dictionary<string, string>
            {
                { "webhookbutton_name", "Przycisk webhook" },
                { "webhookbutton_desc", "Naciśnij, żeby dać znać światu zewnętrznemu." },
                { "webhookbutton_press", "Naciśnij" },
                { "webhookbutton_rename", "Zmień nazwę" },
                { "webhookbutton_rename_topic", "Nazwa przycisku" },
                { "webhookbutton_sent", "Wysłano" },
                { "webhookbutton_cooldown", "Poczekaj {0} s" },
                { "webhookbutton_disabled", "Serwer nie ma ustawionego webhooka" },
                { "webhookbutton_error", "Błąd webhooka" },
                { "webhookbutton_invalid", "Nieznany przycisk" },
            });
        }

        /// <summary>
        /// Localize resolves $-prefixed tokens, so T adds the "$". For example,
        /// T("webhookbutton_sent") looks up "$webhookbutton_sent" and gives "Sent" in English.
        /// </summary>
        public static string T(string key) => Localization.instance.Localize("$" + key);
    }
}
