/*
 * Code-behind for the installer's main window. The language combo box drives a culture switch
 * through I18NUtils, refreshes the country list and copies the chosen culture name into the
 * installation view model. A consent browser enables a checkbox once its page has loaded. Closing
 * the window may ask for cancel confirmation and then builds a log zip. The other public methods
 * push text box values to their bindings, load the EULA and set the starting focus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using ConnectBA.Helpers;
using ConnectBA.Regions;

namespace ConnectBA
{
	
	public partial class MainView
	{
		/// <summary>
		/// Set only in MainView_OnLoaded, so selection changes raised before the window has loaded
		/// are ignored.
		/// </summary>
		private bool _isWindowLoaded;
		private ListCollectionView _countries;
		private const string LOAD_SUCCESS_DIV_ID = "loadsuccess";
		
		public MainView()
		{
			InitializeComponent();
			LanguageSelection = I18NUtils.CurrentCultureName;
			Consent.LoadCompleted += Consent_DocumentCompleted;
		}

		protected void Consent_DocumentCompleted(object sender, NavigationEventArgs e)
		{
			var doc = Consent.Document as mshtml.HTMLDocument;
			// The checkbox is enabled only when the loaded page is an HTML document that contains
			// the element with this id; otherwise it is left unchanged.
			if( doc != null && doc.getElementById(LOAD_SUCCESS_DIV_ID) != null)
			{
			    ((RootViewModel)DataContext).InstallationViewModel.IsRequirementConentCkEnabled = true;
			}
		}

		public void Navigate(Uri url)
		{
			Consent.Navigate(url);
		}

		public void NavigateToEula()
		{
			var model = (RootViewModel)DataContext;
			Eula.NavigateToString(model.InstallationViewModel.EulaLicense);
		}

	
		public void UpdateSources()
		{
			// Forces each text box to write its current text to its bound source; boxes with no
			// binding are skipped by the null check.
			InstrumentId.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			SerialNumber.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			ContactName.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			ContactEmail.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
		}

		public void InitFocus(InstallationViewModel model)
		{
			if (model == null)
			{
				throw new ArgumentNullException(nameof(model));
			}

			// The order of these checks sets the priority: when several views are visible, the
			// instrument view wins.
			if (model.IsInstrumentViewVisible)
			{
				InstrumentId.Focus();
			}
			else if (model.IsLicenseViewVisible)
			{
				AcceptRequirements.Focus();
			}
			else if (model.IsContactViewVisible)
			{
				ContactName.Focus();
			}
			else if (model.IsEulaViewVisible)
			{
				AcceptEula.Focus();
			}
		}

		private void OnGotFocus(object sender, RoutedEventArgs e)
		{
			((TextBox)sender).SelectAll();
		}
		
		private void MainView_OnLoaded(object sender, RoutedEventArgs e)
		{
			_isWindowLoaded = true;
		}

		public void InitializeCountries(List<CountryInformation> countries)
		{
			_countries = new ListCollectionView(countries);
			Country.ItemsSource = _countries;
			// Index -1 leaves no country selected after a new list is loaded.
			Country.SelectedIndex = -1;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			var root = (RootViewModel)DataContext;
			// Only asks while cancel is offered and not yet done; if the user declines, the close
			// is vetoed and the return skips the log zip and the base call.
			if (root.IsCancelVisible && !root.Canceled)
			{
				if (RootViewModel.AskCancel())
				{
					root.InstallationViewModel.PostCancelEvent();
				}
				else
				{
					e.Cancel = true;
					return;
				}
			}
			if(e.Cancel == false)
			{
				LogZipHelper.CreateLogZipOnClose();
			}
			base.OnClosing(e);
		}


		private void LanguageId_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if( _isWindowLoaded == false)
			{
				return;
			}
			// The item's Tag holds the culture name; the property setter does the actual switch.
			LanguageSelection = ((ComboBoxItem)LanguageId.SelectedItem).Tag.ToString();
		}

		public string LanguageSelection
		{
			get
			{
				foreach (ComboBoxItem c in LanguageId.Items)
				{
					if (c.IsSelected)
					{
						return c.Tag.ToString();
					}
				}
				return string.Empty;
			}
			set
			{
				// Tracks the selected item's key, replaced by the first item matching value. For
				// example, if value is not listed and "en-US" is selected, "en-US" is reapplied;
				// if nothing is selected and nothing matches, the method returns without
				// switching.
				String currentSelection = string.Empty;
				foreach ( ComboBoxItem c in LanguageId.Items)
				{
					var key = c.Tag.ToString();
					if (c.IsSelected)
					{
						currentSelection = key;
					}
					if (key.Equals(value))
					{
						c.IsSelected = true;
						currentSelection = key;
						break;
					}
				}

				
				if (string.IsNullOrEmpty(currentSelection))
				{
					return;
				}
				I18NUtils.SwitchLanguage( this, currentSelection );
				if (_countries != null)
				{
					// Lets the country view re-read its items after the language changes.
					_countries.Refresh();
				}

				var root = DataContext as RootViewModel;
				if (root != null)
				{
					root.InstallationViewModel.LanguageId = currentSelection;
				}
			}
		}

		private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Opens the link through the shell's default handler; Handled stops the Hyperlink from
			// navigating by itself.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}
	}
}
