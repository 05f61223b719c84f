/*
 * Checks each language file of the view against the keys that the code and MainView.xaml look up.
 * For one culture, the test loads the file's top-level entries into a key-to-text map. It builds
 * the key list from CodeKeys plus every dynamic resource that MainView.xaml names. For each key it
 * asserts that the text exists and that its {n} placeholders fit the argument count. The files are
 * found by walking up from the test output folder, so the run needs the source tree above its
 * build output.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ConnectBA.Tests;

/// <summary>
/// The view's language dictionaries (src/i18N, loaded by I18NUtils) against what the code looks up
/// in the view's resources. A missing key makes most lookups throw (Resources[key].ToString()), and
/// a {n} beyond the arguments the code passes makes string.Format throw.
/// </summary>
public class LanguageFileTests
{
    /// <summary>
    /// The x:Key attribute lives in this XAML namespace, so a lookup of a plain "Key" attribute
    /// would find no key.
    /// </summary>
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Every key the code looks up in the view's resources, with the number of arguments its
    /// string.Format passes (0: the text is used as it is). The keys that have a default in the code
    /// are listed too; the optional CreateTokenErrorCode_&lt;Id&gt; keys are not.
    /// </summary>
    private static readonly Dictionary<string, int> CodeKeys = new()
    {
        // General
        ["ApplicationTitle"] = 0, ["CancelQuery"] = 0, ["OblerelConnectSetupTitle"] = 1,
        ["FileNotFound"] = 1, ["YesButton"] = 0, ["NoButton"] = 0,
        // Status (InstallStatus)
        ["InitializingStatus"] = 0, ["UnexpectedModelStateStatus"] = 0,
        ["UnknownModelStateStatus"] = 0, ["InstalledStatus"] = 0, ["NewerVersionStatus"] = 0,
        ["NotInstalledStatus"] = 0, ["UnknownDetectStateStatus"] = 0, ["LayingOutStatus"] = 0,
        ["InstallingStatus"] = 0, ["RepairingStatus"] = 0, ["UninstallingStatus"] = 0,
        ["UpdatingStatus"] = 0, ["ModifyStatus"] = 0, ["UnexpectedActionStateStatus"] = 0,
        ["UnknownActionStateStatus"] = 0, ["LayoutSuccessStatus"] = 0,
        ["InstallSuccessStatus"] = 0, ["RepairSuccessStatus"] = 0, ["UninstallSuccessStatus"] = 0,
        ["UpdateSuccessStatus"] = 0, ["ModifySuccessStatus"] = 0, ["UnexpectedPlanStatStatus"] = 0,
        ["UnknownPlanStateStatus"] = 0, ["CanceledStatus"] = 0, ["UnexpectedFailStatus"] = 0,
        ["LayoutFailStatus"] = 0, ["InstallFailStatus"] = 0, ["RepairFailStatus"] = 0,
        ["UninstallFailStatus"] = 0, ["UpdateFailStatus"] = 0, ["ModifyFailStatus"] = 0,
        // Validation and enrollment errors
        ["NeedValidContactNameError"] = 0, ["NeedValidContactEmailError"] = 0,
        ["NeedValidContactInfoError"] = 0, ["NeedValidIdsError"] = 0,
        ["NeedValidInstrumentIdError"] = 0, ["NeedValidSerialNumberError"] = 0,
        ["NeedValidCountryError"] = 0, ["ConnectivityCheckRequired"] = 0,
        ["CharacterLimitExceeds"] = 0, ["VersionNotSupportedError"] = 0,
        ["VersionNotSupportedBySystemIdError"] = 0, ["DataSyncOnlyNoInstallationOption"] = 0,
        ["NetworkError"] = 0, ["UninstallNetworkError"] = 0, ["MissingRegistration"] = 0,
        // Errors that name the log archive ({0} = its path)
        ["InstallationFailed"] = 1, ["UnenrollFailed"] = 1, ["TvEnrollmentError"] = 1,
        ["AuthorizationError"] = 1, ["EnrollmentServerError"] = 1,
        ["UninstallEnrollmentServerError"] = 1, ["UnknownError"] = 1,
        // Install
        ["InstallationFailedMessage"] = 0, ["TeamViewerConfigurationFailedRollback"] = 0,
        ["AnotherMsiRunningTerminating"] = 0, ["AnotherMsiRunningWaiting"] = 0,
        ["PreparingToUninstall"] = 0,
        // Progress
        ["PlanningInstallation"] = 0, ["PlanningUninstallation"] = 0,
        ["StartingInstallationProcess"] = 0, ["StartingUninstallationProcess"] = 0,
        ["PreparingInstallation"] = 0, ["PreparingUninstallation"] = 0, ["DownloadingPackage"] = 2,
        ["PreparingPackageForRemoval"] = 2, ["DownloadComplete"] = 0, ["PreparationComplete"] = 0,
        ["InstallingPackage"] = 2, ["InstallingComponents"] = 1, ["UninstallingPackage"] = 2,
        ["UninstallingComponents"] = 1, ["StartingPostInstallTasks"] = 0,
        ["StartingPostUninstallTasks"] = 0, ["InstallationCompletedSuccessfully"] = 0,
        ["UninstallationCompletedSuccessfully"] = 0, ["InstallingPackageSimple"] = 1,
        ["CompletedPackage"] = 1,
        // Uninstall steps
        ["UninstallRemovingAppSettings"] = 0, ["UninstallRemovingSyncClientStatus"] = 0,
        ["UninstallPreservingTeamViewerLogs"] = 0, ["UninstallUninstallingTeamViewer"] = 0,
        ["UninstallTeamViewerComplete"] = 0, ["UninstallTeamViewerErrors"] = 0,
        ["UninstallCleanupCompleted"] = 0, ["UninstallCleanupCompletedWithErrors"] = 0,
        // Connectivity check
        ["InitializingConnectivityCheck"] = 0, ["TestingProxyAuthentication"] = 0,
        ["ResumingConnectivityCheck"] = 0, ["CheckingSystemPermissions"] = 0,
        ["FinalizingResults"] = 0, ["IoTHubConnectivityError"] = 0,
        ["TeamViewerConnectivityError"] = 0, ["OblerelDomainConnectivityError"] = 0,
        ["RegistryWriteAccessError"] = 0, ["ApplicationInstallAccessError"] = 0,
        ["ServiceInstallAccessError"] = 0,
        // TeamViewer
        ["TvUninstallRequired"] = 0, ["ConfiguringTeamViewer"] = 0,
        ["TeamViewerRepairCompleted"] = 0, ["ConfiguringTeamViewerAssignment"] = 0,
        ["TeamViewerInstallationFailed"] = 0, ["EnrollingTeamViewerInGroup"] = 0,
        ["TeamViewerGroupEnrollmentFailed"] = 0, ["TeamViewerConfigurationCompleted"] = 0,
        ["InstallationCompletedSuccessfullySimple"] = 0, ["WaitingForTeamViewerToRegister"] = 0,
        ["TeamViewerIdNotAvailableYet"] = 0,
        ["TeamViewerAssignmentFailedRemovingPreserveOthers"] = 0,
        ["TeamViewerRemovedOtherComponentsRemain"] = 0,
        ["TeamViewerAssignmentFailedRollingBack"] = 0, ["LookingForTeamViewerIdAndOrTask"] = 0,
        ["LookingForTeamViewerIdAndOrTaskCountdown"] = 2,
        ["TeamViewerAssignmentFailedAfterRetriesRemovingPreserveOthers"] = 0,
        ["TeamViewerAssignmentFailedAfterRetriesRollingBack"] = 0,
        ["TeamViewerRetryProxyInstructions"] = 0, ["TeamViewerIdRetrievalFailedAttempt"] = 2,
        ["TeamViewerMayBeStarting"] = 0, ["TeamViewerAssignmentFailedAttempt"] = 2,
        ["AssignmentCommandEncounteredError"] = 0, ["RetryAttemptsRemaining"] = 2,
        ["WouldYouLikeToRetry"] = 0, ["RestartingTeamViewerService"] = 0,
        ["MissingTeamViewerIdError"] = 1,
    };

    /// <summary>
    /// {1} of RetryAttemptsRemaining is the English plural "s"; a language without it leaves it out.
    /// </summary>
    private static readonly HashSet<string> OptionalPlaceholders = new() { "RetryAttemptsRemaining:1" };

    /// <summary>
    /// There is one run per culture, and a language file not listed here is never checked.
    /// </summary>
    [Theory]
    [InlineData("en-US")]
    [InlineData("de-DE")]
    [InlineData("es-ES")]
    [InlineData("es-MX")]
    [InlineData("fr-FR")]
    [InlineData("it-IT")]
    [InlineData("ja-JP")]
    [InlineData("ko-KR")]
    [InlineData("zh-CN")]
    [InlineData("pt-PT")]
    [InlineData("pt-BR")]
    public void LanguageFileHoldsEveryLookedUpKeyWithItsPlaceholders(string culture)
    {
        var src = FindSourceFolder();
        // ToDictionary throws on a repeated key, so a duplicate x:Key fails the run before any key
        // is checked. e.Value joins all the text inside an entry.
        var texts = XDocument.Load(Path.Combine(src, "i18N", $"MainView.{culture}.xaml")).Root.Elements()
            .ToDictionary(e => (string)e.Attribute(Xaml + "Key"), e => e.Value);

        // The file's own name entry must match its culture, for example Loc-de-DE in
        // MainView.de-DE.xaml. A file carrying another culture's name fails here, and a missing
        // entry throws instead of asserting.
        Assert.Equal($"Loc-{culture}", texts["ResourceDictionaryName"]);

        // The view's own labels are the keys MainView.xaml names as dynamic resources.
        var viewKeys = Regex.Matches(File.ReadAllText(Path.Combine(src, "MainView.xaml")), @"\{DynamicResource (\w+)\}")
            .Select(m => m.Groups[1].Value)
            .Where(k => !CodeKeys.ContainsKey(k))
            .Distinct()
            .Select(k => KeyValuePair.Create(k, 0));

        // View keys that CodeKeys already lists are dropped first, so they keep their argument
        // counts; the rest are checked with 0 arguments. Distinct checks a label used twice only
        // once. The regex only sees the {DynamicResource Name} form, with one space and a
        // word-character name.
        foreach (var (key, count) in CodeKeys.Concat(viewKeys))
        {
            // This is asserted before the placeholders are read, so a missing key fails with a
            // message naming the culture and key instead of passing a null text on to Regex.
            Assert.True(texts.TryGetValue(key, out var text), $"{culture}: {key} is missing");
            // Takes the index of each placeholder, with or without a format or alignment part:
            // "{0}", "{1:N0}" and "{0,5}" give 0, 1 and 0.
            var used = Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
            // Collects the indexes the code passes but the text never uses, except those that
            // OptionalPlaceholders lets a language leave out.
            var left = Enumerable.Range(0, count).Where(i => !used.Contains(i) && !OptionalPlaceholders.Contains($"{key}:{i}"));
            // Both directions are checked. Example: DownloadingPackage passes 2 arguments. A text
            // with {0} and {2} fails because 2 is not below 2, and a text with only {0} fails
            // because 1 is left. RetryAttemptsRemaining with only {0} passes, because
            // RetryAttemptsRemaining:1 is optional.
            Assert.True(used.All(i => i < count) && !left.Any(),
                $"{culture}: {key} holds {{{string.Join(",", used)}}}, the code passes {count} argument(s)");
        }
    }

    /// <summary>
    /// Returns the src path under the nearest folder, starting at the output folder itself, whose
    /// src holds i18N. The search stops at the drive root and then throws.
    /// </summary>
    private static string FindSourceFolder()
    {
        // Walks up from the test's output folder to the checkout that holds src/i18N.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var src = Path.Combine(dir.FullName, "src");
            if (Directory.Exists(Path.Combine(src, "i18N")))
            {
                return src;
            }
        }
        throw new DirectoryNotFoundException("src/i18N not found above " + AppContext.BaseDirectory);
    }
}
