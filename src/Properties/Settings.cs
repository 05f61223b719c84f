using System.Configuration;

namespace ConnectBA.Properties
{
    /// <summary>
    /// Application settings of the bootstrapper. ConsentVersion is sent with each token request
    /// so the enrollment server knows which consent text the user saw.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("1.0")]
        public string ConsentVersion => (string)this[nameof(ConsentVersion)];
    }
}
