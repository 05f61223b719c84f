using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ConnectBA.Regions
{
    /// <summary>
    /// Reads the region XML that EnrollApis.GetRegionXmlText downloads. Its schema:
    /// <code>
    /// &lt;RegionConfig&gt;
    ///   &lt;Region Name="NA" TvGroupName="Connect-NA"&gt;
    ///     &lt;EnrollServerUrl EnvName="Prod" EnvUrl="https://host/api/v1" /&gt;   (one per environment)
    ///     &lt;Country Abbreviation="US" ServerName="United States"&gt;
    ///       &lt;Name Language="en-US"&gt;United States&lt;/Name&gt;
    ///       &lt;Name Language="de-DE"&gt;Vereinigte Staaten&lt;/Name&gt;
    ///     &lt;/Country&gt;
    ///   &lt;/Region&gt;
    /// &lt;/RegionConfig&gt;
    /// </code>
    /// Region Name is the region code (NA, EU, China, Africa). ServerName is the country name the
    /// enrollment server expects. A Country has one Name per UI language (en-US de-DE es-ES es-MX
    /// fr-FR it-IT ja-JP ko-KR zh-CN pt-PT pt-BR); a missing language falls back to en-US, then to
    /// ServerName.
    /// </summary>
    public static class RegionConfigHelper
    {
        /// <summary>
        /// Every country of every region, named in the given language. Null when the text is empty
        /// or not region XML.
        /// </summary>
        public static List<CountryInformation> GetAllCountries(string regionXmlText, string languageId)
        {
            var root = Parse(regionXmlText);
            if (root == null)
            {
                return null;
            }

            return root.Elements("Region").Elements("Country")
                .Select(country => new CountryInformation(
                    (string)country.Attribute("Abbreviation"),
                    (string)country.Attribute("ServerName"),
                    country.Elements("Name").ToDictionary(
                        name => (string)name.Attribute("Language") ?? string.Empty,
                        name => name.Value,
                        StringComparer.OrdinalIgnoreCase))
                {
                    SelectedLanguageId = languageId
                })
                .ToList();
        }

        /// <summary>
        /// The region holding the country with that abbreviation, compared ignoring case (the
        /// abbreviation may come from the registry, which enrollment also matches ignoring case).
        /// Null when no region holds it or the text is not region XML.
        /// </summary>
        public static RegionInformation GetRegionInfo(string regionXmlText, string countryAbbreviation)
        {
            var region = Parse(regionXmlText)?.Elements("Region").FirstOrDefault(r => r.Elements("Country")
                .Any(c => string.Equals((string)c.Attribute("Abbreviation"), countryAbbreviation, StringComparison.OrdinalIgnoreCase)));
            if (region == null)
            {
                return null;
            }

            return new RegionInformation
            {
                Name = (string)region.Attribute("Name"),
                TvGroupName = (string)region.Attribute("TvGroupName"),
                EnrollServerUrls = region.Elements("EnrollServerUrl")
                    .Select(url => new EnrollServerUrl
                    {
                        EnvName = (string)url.Attribute("EnvName"),
                        EnvUrl = (string)url.Attribute("EnvUrl")
                    })
                    .ToList()
            };
        }

        private static XElement Parse(string regionXmlText)
        {
            if (string.IsNullOrWhiteSpace(regionXmlText))
            {
                return null;
            }

            try
            {
                var root = XDocument.Parse(regionXmlText).Root;
                return root != null && root.Name == "RegionConfig" ? root : null;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
