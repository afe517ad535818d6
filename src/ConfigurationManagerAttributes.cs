namespace WebhookButtonMod
{
    /// <summary>Tags a config entry; entries with IsAdminOnly are synced from the server.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
