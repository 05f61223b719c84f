/*
 * Maps a culture code to embedded EULA rich text, falling back to English and logging an error
 * when the code has no text of its own.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Globalization;

namespace ConnectBA.Eula
{
    internal static class EulaContent
    {
        /// <summary>
        /// Get EULA content for specific language
        /// </summary>
        /// <param name="language">Language culture code (e.g., en-US, de-DE)</param>
        /// <returns>EULA RTF content for the specified language</returns>
        public static string GetEula(string language)
        {
            // Matching is exact and case-sensitive, so "en-us", a bare "de" or a null language all
            // fall through to the default branch.
            switch (language)
            {
                case "en-US":
                    return Properties.Resources.EulaEn;
                case "de-DE":
                    return Properties.Resources.EulaDe;
                case "es-ES":
                    return Properties.Resources.EulaEs;
                case "es-MX":
                    return Properties.Resources.EulaEsMx;
                case "fr-FR":
                    return Properties.Resources.EulaFr;
                case "it-IT":
                    return Properties.Resources.EulaIt;
                case "ja-JP":
                    return Properties.Resources.EulaJp;
                case "ko-KR":
                    return Properties.Resources.EulaKr;
                case "zh-CN":
                    return Properties.Resources.EulaCn;
                // Both Portuguese variants share one text.
                case "pt-PT":
                case "pt-BR":
                    return Properties.Resources.EulaPt;
                default: // Fallback
                    // The null-conditional calls skip logging when the bootstrapper model or its
                    // engine is not set yet, and English is still returned; for "nl-NL" the format
                    // string receives "nl-NL" and the English text comes back.
                    ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, string.Format(CultureInfo.InvariantCulture, Properties.Resources.LogEULADefaultLanguage, language));
                    return Properties.Resources.EulaEn;
            }
        }
    }
}
