namespace Melmeto.CloudSignatureUpdateAgent.Properties
{
    /// <summary>
    /// The agent's settings, read from the application configuration file (App.config):
    /// the addresses and Azure applications that only a deployment knows.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IncludeAdditionalMailboxes => (bool)this["IncludeAdditionalMailboxes"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://login.microsoftonline.com")]
        public string OpenIdConfigurationUri => (string)this["OpenIdConfigurationUri"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://geolocate.invalid/")]
        public string GeoLocateUri => (string)this["GeoLocateUri"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://geolocate-de.invalid/")]
        public string GeoLocateUriGermany => (string)this["GeoLocateUriGermany"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid AzureApplicationId => (global::System.Guid)this["AzureApplicationId"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://login.microsoftonline.com/common/oauth2/nativeclient")]
        public string AzureApplicationRedirectUri => (string)this["AzureApplicationRedirectUri"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://login.microsoftonline.com/common")]
        public string AzureApplicationAuthority => (string)this["AzureApplicationAuthority"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AzureApplicationIdGermany => (string)this["AzureApplicationIdGermany"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://login.microsoftonline.de/common/oauth2/nativeclient")]
        public string AzureApplicationRedirectUriGermany => (string)this["AzureApplicationRedirectUriGermany"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://login.microsoftonline.de/common")]
        public string AzureApplicationAuthorityGermany => (string)this["AzureApplicationAuthorityGermany"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:30")]
        public global::System.TimeSpan BackgroundSigninInterval => (global::System.TimeSpan)this["BackgroundSigninInterval"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public int BackgroundSigninAttempts => (int)this["BackgroundSigninAttempts"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int SilentAuthRetryAttempts => (int)this["SilentAuthRetryAttempts"];

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:10")]
        public global::System.TimeSpan SilentAuthRetryDelay => (global::System.TimeSpan)this["SilentAuthRetryDelay"];
    }
}
