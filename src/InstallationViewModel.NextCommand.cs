/*
 * Drives the installer's step-by-step wizard and its network connectivity test. The Next handler
 * reads the current InstallPhase, does that phase's work and moves on. The order is
 * LanguageSelection, Eula, ConnectivityCheck, Instrument, License, Contact, Component. After each
 * move it waits on the dispatcher at Loaded priority so the new view renders before focus is set.
 * The run-check handler cancels any earlier run and stores a fresh CancellationTokenSource in a
 * field that the Next handler also cancels. RunNetworkCheck checks hosts on a background thread,
 * collects each result, updates the progress text, then flushes the buffered log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Connect.Utils;
using ConnectBA.Eula;
using ConnectBA.Logging;
using ConnectBA.NetworkChecker;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using ProxyFramework.Helpers;
using Task = System.Threading.Tasks.Task;

namespace ConnectBA
{
	public partial class InstallationViewModel : PropertyNotifyBase, IDisposable
	{
		/// <summary>
		/// Numeric values are set explicitly, so they stay fixed even if members are reordered.
		/// </summary>
		public enum InstrumentEnrollmentStatusV3
		{
			NoInstall = 0,
			Success = 1,
			Failure = 2,
			UnEnroll = 3
		}

		#region Eula InstallPhase.Eula

		/// <summary>
		/// Being async void, any exception here would reach the dispatcher, so everything is caught
		/// and logged, and the wait cursor is cleared in finally on every path.
		/// </summary>
		private async void OnNextCommandExecuted(object parameter)
		{
			try
			{
				ConnectBootstrapper.View?.UpdateSources();
				Mouse.OverrideCursor = Cursors.Wait;
				switch (InstallPhase)
				{
					case InstallPhase.Eula:
						WelcomeLink = TechnicalUrls.GetUrl(LanguageId);
						// Countries are filled only once and only when the configuration parses;
						// the move to ConnectivityCheck happens either way.
						if (await ParseConfigurationFileAsync() && !IsCountriesInitialized)
						{
							InitializeCountries();
						}

						InstallPhase = InstallPhase.ConnectivityCheck;
						// Awaiting an empty delegate at Loaded priority lets the newly selected
						// phase's view load before the method continues.
						await ConnectBootstrapper.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
						break;
					case InstallPhase.ConnectivityCheck:
						// reset other views and cancel connectivity check if it's still running
						CancelConnectivityCheckIfRunning();
						// retrigger check if already finished
						if (SelectedCountry != null)
						{
							IsRunCheckEnabled = true;
						}
						InstallPhase = InstallPhase.Instrument;
						await ConnectBootstrapper.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
						break;
					case InstallPhase.Instrument:
						// If token creation fails the wizard stays on Instrument.
						if (await PostCreateTokenAsync())
						{
							InstallPhase = InstallPhase.License;
							await ConnectBootstrapper.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
						}

						break;
					case InstallPhase.License:
						_isContactViewDisplayed = true;
						InstallPhase = InstallPhase.Contact;
						await ConnectBootstrapper.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
						break;
					case InstallPhase.Contact:
						// The phase stays Contact when saving fails, and also when saving succeeds
						// but AllowComponentView is false.
						if (SaveCustomerInfo())
						{
							Message = string.Empty;
							if (AllowComponentView)
							{
								InstallPhase = InstallPhase.Component;
								await ConnectBootstrapper.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
							}
						}

						break;
					// Component is the last phase, so Next does nothing here.
					case InstallPhase.Component:
						break;
					case InstallPhase.LanguageSelection:
						CheckOtherOrTeamViewerInstalled();
						EulaLicense = EulaContent.GetEula(LanguageId);
						// Proxy settings are cleared and then initialised again each time the
						// language page is left.
						ProxyHelper.ClearProxySettings();
						InitializeProxySettings();
						InstallPhase = InstallPhase.Eula;
						await ConnectBootstrapper.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
						break;
					default:
						// An unlisted phase throws, which the catch below logs instead of letting
						// it escape.
						throw new InvalidOperationException();
				}

				// Focus is set only after the new view has loaded, so its controls exist.
				await ConnectBootstrapper.Dispatcher.InvokeAsync(() =>
				{
					ConnectBootstrapper.View?.InitFocus(this);
				}, DispatcherPriority.Loaded);
			}
			catch (Exception ex)
			{
				ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, $"OnNextCommandExecuted unhandled exception: {ex}");
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		#endregion

		#region Connectivity Check InstallPhase.ConnectivityCheck

		/// <summary>
		/// The run button stays disabled while the check runs; RefreshRunCheckButtonState in
		/// finally sets its state again even after a failure.
		/// </summary>
		private async void OnRunConnectivityCheckCommandExecuted(object parameter)
		{
			using (new WaitCursor())
			{
				try
				{
					IsRunCheckEnabled = false;
					CancelConnectivityCheckIfRunning();
					// Kept in a field so the Next handler can cancel this run when the user leaves
					// the page.
					_connectivityCheckCts = new CancellationTokenSource();
					await RunConnectivityCheckAsync(_connectivityCheckCts.Token);
					// Results are shown only if the run was not cancelled while it was being
					// awaited.
					if (!_connectivityCheckCts.IsCancellationRequested)
					{
						IsConnectivityResultVisible = true;
					}
				}
				catch (Exception ex)
				{
					ConnectBootstrapper.Model?.Engine?.Log(LogLevel.Error, "Error in RunConnectivityCheckCommand: " + ex.Message);
				}
				finally
				{
					RefreshRunCheckButtonState();
				}
			}
		}

		/// <summary>
		/// Returns one result per host checked. In data-sync-only mode the TeamViewer domains are
		/// disabled in the JSON first, and the enabled-host count is recomputed from that JSON.
		/// </summary>
		private async Task<List<NetworkChecker.Models.HostCheckResult>> RunNetworkCheck(
			string jsonConfig,
			NetworkCredential proxyCredentials,
			CancellationToken cancellationToken,
			List<string> enabledHosts)
		{
			if (IsDataSyncOnlyMode)
			{
				SecureLogger.Log(LogLevel.Standard, "Data Sync Only mode: Disabling TeamViewer domains in configuration", "Connectivity");
				jsonConfig = DisableTeamViewerDomainsInConfig(jsonConfig);

				var config = JsonConvert.DeserializeObject<NetworkChecker.Models.Config>(jsonConfig);
				// A host with no Status counts as enabled, and the comparison ignores case. For
				// hosts a:"Disabled" and b:null the list becomes [b]. If the JSON has no Hosts,
				// the caller's list is kept.
				enabledHosts = config?.Hosts?
					.Where(kvp => (kvp.Value?.Status?.ToLower() ?? "enabled") != "disabled")
					.Select(kvp => kvp.Key).ToList() ?? enabledHosts;
			}

			var totalHosts = enabledHosts.Count;
			SecureLogger.Log(LogLevel.Verbose, $"Config loaded, {totalHosts} enabled hosts found", "Connectivity");

			var logger = new SimpleLogger();
			var configLoader = new NetworkChecker.Service.ProfileManager();
			SecureLogger.Log(LogLevel.Verbose, $"Logger and config loader created", "Connectivity");
			SecureLogger.Log(LogLevel.Verbose, $"Starting network check on background thread", "Connectivity");

			// Shows 1/N before any host finishes. With 5 hosts the text reads (1/5) and then stays
			// (1/5) after the first result.
			ConnectivityCheckProgressText = $"Checking network connectivity (1/{totalHosts})...";

			var results = new List<NetworkChecker.Models.HostCheckResult>();
			var currentHostIndex = 0;

			try
			{
				await Task.Run(() =>
				{
					// Results arrive one host at a time. After the third of five hosts the counter
					// is 3 and the text reads (3/5).
					foreach (var hostResult in NetworkCheckHelper.RunNetworkCheck(logger, jsonConfig, configLoader, proxyCredentials, cancellationToken))
					{
						results.Add(hostResult);
						currentHostIndex++;
						ConnectivityCheckProgressText = $"Checking network connectivity ({currentHostIndex}/{totalHosts})...";
					}
				}, cancellationToken);
			}
			catch (Exception ex)
			{
				SecureLogger.LogException(LogLevel.Error, ex, "Connectivity", "Error during network check execution");
				// Rethrown so the caller's catch logs it and the results panel stays hidden.
				throw;
			}

			SecureLogger.Log(LogLevel.Verbose, $"Network check completed", "Connectivity");
			SecureLogger.Log(LogLevel.Verbose, $"Starting log flush", "Connectivity");

			// The log is flushed only after the check finishes without throwing.
			await Task.Run(() => logger.FlushToLogger(), cancellationToken);

			SecureLogger.Log(LogLevel.Verbose, $"Network check logs flushed", "Connectivity");

			return results;
		}

		#endregion
	}
}
