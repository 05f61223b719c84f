/*
 * Parses region XML text with RegionConfigHelper. GetAllCountries lists the countries of all
 * regions in document order, named in a chosen language. GetRegionInfo returns the region that
 * holds a given country abbreviation. Both return null for text that is not a RegionConfig
 * document.
 */
using ConnectBA.Regions;
using Xunit;

namespace ConnectBA.Tests;

public class RegionConfigHelperTests
{
    private const string RegionXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<RegionConfig>
  <Region Name=""NA"" TvGroupName=""Connect-NA"">
    <EnrollServerUrl EnvName=""Test"" EnvUrl=""http://127.0.0.1:5199/test/api/v1"" />
    <EnrollServerUrl EnvName=""Prod"" EnvUrl=""http://127.0.0.1:5199/api/v1"" />
    <Country Abbreviation=""US"" ServerName=""United States"">
      <Name Language=""en-US"">United States</Name>
      <Name Language=""de-DE"">Vereinigte Staaten</Name>
    </Country>
  </Region>
  <Region Name=""EU"" TvGroupName=""Connect-EU"">
    <EnrollServerUrl EnvName=""Prod"" EnvUrl=""http://127.0.0.1:5199/eu/api/v1"" />
    <Country Abbreviation=""DE"" ServerName=""Germany"">
      <Name Language=""en-US"">Germany</Name>
      <Name Language=""de-DE"">Deutschland</Name>
    </Country>
    <Country Abbreviation=""AT"" ServerName=""Austria (server)"" />
  </Region>
</RegionConfig>";

    [Fact]
    public void CountriesOfAllRegionsAreNamedInTheLanguageAndFollowItsChange()
    {
        var countries = RegionConfigHelper.GetAllCountries(RegionXml, "de-DE");

        Assert.Equal(new[] { "US", "DE", "AT" }, countries.Select(c => c.Abbreviation));
        // A country with no Name elements shows its ServerName, which is why AT shows Austria
        // (server).
        Assert.Equal(new[] { "Vereinigte Staaten", "Deutschland", "Austria (server)" }, countries.Select(c => c.LocalizedCountryName));
        Assert.Equal("Germany", countries[1].OracleInstalledAtCountryName);

        // A language without a Name falls back to en-US.
        countries[1].SelectedLanguageId = "ja-JP";
        // LocalizedCountryName follows SelectedLanguageId after a change, so the list need not be
        // built again.
        Assert.Equal("Germany", countries[1].LocalizedCountryName);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("<RegionConfig><Region>")]
    [InlineData("<Other />")]
    public void CountriesAreNullForTextThatIsNotRegionXml(string text)
    {
        // Null, empty, unclosed XML and a different root element all give null rather than
        // throwing.
        Assert.Null(RegionConfigHelper.GetAllCountries(text, "en-US"));
        Assert.Null(RegionConfigHelper.GetRegionInfo(text, "US"));
    }

    [Fact]
    public void RegionHoldingTheCountryIsFoundIgnoringCase()
    {
        var region = RegionConfigHelper.GetRegionInfo(RegionXml, "de");

        Assert.Equal("EU", region.Name);
        Assert.Equal("Connect-EU", region.TvGroupName);
        // EnrollServerUrls is a list searched by EnvName, and the EU region has only the Prod
        // entry.
        Assert.Equal("http://127.0.0.1:5199/eu/api/v1", region.EnrollServerUrls.Find(e => e.EnvName.Equals("Prod")).EnvUrl);
    }

    [Fact]
    public void CountryInNoRegionGivesNull()
    {
        // FR is in no region of the text, so the result is null and not a fallback region.
        Assert.Null(RegionConfigHelper.GetRegionInfo(RegionXml, "FR"));
    }
}
