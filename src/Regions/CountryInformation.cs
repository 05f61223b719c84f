using System.Collections.Generic;

namespace ConnectBA.Regions
{
    /// <summary>
    /// One country of the region XML. The displayed name follows the language last set through
    /// SelectedLanguageId, falling back to en-US and then to the server name.
    /// </summary>
    public class CountryInformation
    {
        private const string FallbackLanguageId = "en-US";

        private readonly Dictionary<string, string> _namesByLanguage;

        public CountryInformation(string abbreviation, string serverName, Dictionary<string, string> namesByLanguage)
        {
            Abbreviation = abbreviation;
            OracleInstalledAtCountryName = serverName;
            _namesByLanguage = namesByLanguage;
        }

        public string Abbreviation { get; }

        /// <summary>
        /// The name the enrollment server expects as Country (the ServerName attribute).
        /// </summary>
        public string OracleInstalledAtCountryName { get; }

        public string SelectedLanguageId { get; set; }

        public string LocalizedCountryName
        {
            get
            {
                string name;
                if (SelectedLanguageId != null && _namesByLanguage.TryGetValue(SelectedLanguageId, out name))
                {
                    return name;
                }
                return _namesByLanguage.TryGetValue(FallbackLanguageId, out name) ? name : OracleInstalledAtCountryName;
            }
        }
    }
}
