/*
 * Builds a modal Yes/No window entirely in code, with a warning icon, a wrapped message and two
 * buttons whose text the caller chooses. ShowYesNo creates the window, blocks on ShowDialog and
 * turns Result into a bool. The warning icon is converted once from the system icon into a frozen
 * WPF image and cached in a static field shared by every instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ConnectBA
{
	/// <summary>
	/// Custom WPF dialog for TeamViewer ID/Group retry prompts with configurable button text
	/// </summary>
	internal class TeamViewerRetryDialog : Window
	{
		/// <summary>
		/// Starts as No, so closing the window from the title bar without clicking a button also
		/// counts as No.
		/// </summary>
		public MessageBoxResult Result { get; private set; } = MessageBoxResult.No;

		/// <summary>
		/// Private, so callers go through ShowYesNo and read only the bool result.
		/// </summary>
		private TeamViewerRetryDialog(Window owner, string message, string title, string yesLabel = "Yes", string noLabel = "No")
		{
			Owner = owner;
			Title = title;
			Topmost = true;
			ResizeMode = ResizeMode.NoResize;
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			Width = 440;
			FontFamily = new FontFamily("Segoe UI");
			FontSize = 12;
			ShowInTaskbar = false;

			// Create layout
			var panel = new Grid { Margin = new Thickness(16) };
			panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			// A fixed 12-pixel spacer row separates the message from the buttons.
			panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
			panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			// Content area with warning icon and text
			var contentPanel = new StackPanel { Orientation = Orientation.Horizontal };

			// Warning icon
			var icon = new Image
			{
				Source = GetWarningIcon(),
				Width = 32,
				Height = 32,
				Margin = new Thickness(0, 0, 12, 0),
				VerticalAlignment = VerticalAlignment.Top
			};
			contentPanel.Children.Add(icon);

			// Message text with wrapping
			var textBlock = new TextBlock
			{
				Text = message,
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = 370,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The 370 MaxWidth makes long messages wrap instead of widening the window.
			contentPanel.Children.Add(textBlock);

			Grid.SetRow(contentPanel, 0);
			panel.Children.Add(contentPanel);

			// Button panel
			var buttonPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right
			};

			// Yes is the default button, so Enter clicks it. No is the cancel button, so Escape
			// clicks it, which sets Result to No and closes.
			var yesButton = CreateButton(yesLabel, 75, isDefault: true);
			var noButton = CreateButton(noLabel, 75, isDefault: false);
			noButton.IsCancel = true;

			yesButton.Click += (s, e) =>
			{
				Result = MessageBoxResult.Yes;
				Close();
			};

			noButton.Click += (s, e) =>
			{
				Result = MessageBoxResult.No;
				Close();
			};

			buttonPanel.Children.Add(yesButton);
			buttonPanel.Children.Add(noButton);

			Grid.SetRow(buttonPanel, 2);
			panel.Children.Add(buttonPanel);

			Content = panel;
		}

		private static Button CreateButton(string content, double width, bool isDefault)
		{
			return new Button
			{
				Content = content,
				Width = width,
				Height = 26,
				IsDefault = isDefault,
				Margin = new Thickness(4, 0, 0, 0)
			};
		}

		/// <summary>
		/// Built on first use and reused by all later dialogs.
		/// </summary>
		private static ImageSource GetWarningIcon()
		{
			if (_warningIcon != null)
				return _warningIcon;

			// The GDI+ icon is saved as PNG into memory and decoded from there. CacheOption OnLoad
			// reads the pixels during EndInit, before the stream is disposed. Freeze makes the
			// image immutable so it can be shared.
			using (var bitmap = System.Drawing.SystemIcons.Warning.ToBitmap())
			using (var memory = new System.IO.MemoryStream())
			{
				bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
				memory.Seek(0, System.IO.SeekOrigin.Begin);

				var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memory;
				bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
				bitmapImage.Freeze();

				_warningIcon = bitmapImage;
			}

			return _warningIcon;
		}

		private static ImageSource _warningIcon;

		/// <summary>
		/// Shows a Yes/No dialog with custom button labels
		/// </summary>
		/// <param name="owner">Parent window</param>
		/// <param name="message">Dialog message</param>
		/// <param name="title">Dialog title</param>
		/// <param name="yesLabel">Custom text for Yes button</param>
		/// <param name="noLabel">Custom text for No button</param>
		/// <returns>True if user clicked Yes, false if No</returns>
		internal static bool ShowYesNo(Window owner, string message, string title, string yesLabel = "Yes", string noLabel = "No")
		{
			// ShowDialog blocks until a button or the close box ends the dialog, and only then is
			// Result read.
			var dialog = new TeamViewerRetryDialog(owner, message, title, yesLabel, noLabel);
			dialog.ShowDialog();
			return dialog.Result == MessageBoxResult.Yes;
		}
	}
}
