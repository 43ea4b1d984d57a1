/*
 * A control that shows an install error as a description and a hex code, and offers a description
 * link that opens a Store product page. Setting ErrorCode fills both texts. When PixelService is
 * set, following the link reports the opening together with the code. The close button only raises
 * CloseRequested for the host to act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using LorveDor.Installer.Pixels;
using LorveDor.Installer.Themes.Behaviors;
using LorveDor.Installer.Properties;

namespace LorveDor.Installer
{
	public partial class ErrorView : UserControl
	{
		public static readonly DependencyProperty ErrorCodeProperty = DependencyProperty.Register("ErrorCode", typeof(int?), typeof(ErrorView), new PropertyMetadata(null, (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
		{
			// A null value leaves the previous texts in place.
			if (e.NewValue is int errorCode)
			{
				((ErrorView)d).VisualizeErrorCode(errorCode);
			}
		}));

		public static readonly DependencyProperty PixelServiceProperty = DependencyProperty.Register("PixelService", typeof(IPixelService), typeof(ErrorView), new PropertyMetadata(null));

		public event EventHandler CloseRequested;

		public int? ErrorCode
		{
			get
			{
				return (int?)GetValue(ErrorCodeProperty);
			}
			set
			{
				SetValue(ErrorCodeProperty, value);
			}
		}

		public IPixelService PixelService
		{
			get
			{
				return (IPixelService)GetValue(PixelServiceProperty);
			}
			set
			{
				SetValue(PixelServiceProperty, value);
			}
		}

		public ErrorView()
		{
			InitializeComponent();
			// Links in the formatted description run OpenStorePage.
			TextBlockHelper.SetLinkCommand(ErrorDescriptionTextBlock, new InlineCommand(OpenStorePage));
		}

		private void Close_OnClick(object sender, RoutedEventArgs e)
		{
			EventHandler closeRequested = this.CloseRequested;
			if (closeRequested != null)
			{
				closeRequested(this, EventArgs.Empty);
			}
		}

		private void VisualizeErrorCode(int errorCode)
		{
			// The uint cast gives eight hex digits for negative codes: -2147024891 becomes
			// "0x80070005".
			string text = $"0x{(uint)errorCode:X8}";
			string text2;
			switch (text)
			{
				case "0x80073CF4":
					text2 = Strings.InstallErrorDescription_NoSpace;
					break;

				case "0x80070422":
					text2 = Strings.InstallErrorDescription_ServicesDisabled;
					break;

				case "0x80073D23":
				case "0x80073CFF":
					text2 = Strings.InstallErrorDescription_SystemPolicy;
					break;

				default:
					text2 = Strings.InstallErrorDescription_Generic;
					break;
			}

			string text3 = text2;
			TextBlockHelper.SetTextWithFormatting(ErrorDescriptionTextBlock, text3);
			// Only 0x80070005 gets the extended format with a name; every other code uses the
			// simple one.
			ErrorCodeTextBlock.Text = ((text == "0x80070005") ? string.Format(Strings.InstallErrorExtendedCode, text, "Access Denied") : string.Format(Strings.InstallErrorSimpleCode, text));
		}

		private void OpenStorePage()
		{
			// A launch failure is only traced, and the pixel is sent only after Process.Start
			// returns.
			try
			{
				Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?ProductId=9N74NHXCH1N6")
				{
					UseShellExecute = true
				});
				if (PixelService != null)
				{
					IPixelService pixelService = PixelService;
					string source = "ms-store-opened";
					Dictionary<string, string> dictionary = new Dictionary<string, string>();
					Dictionary<string, string> dictionary2 = dictionary;
					string key = "HResult";
					int? errorCode = ErrorCode;
					// Sent as bare hex without prefix, e.g. -2147024891 gives "80070005", or an
					// empty string when ErrorCode is null.
					dictionary2.Add(key, ((!errorCode.HasValue) ? null : errorCode.GetValueOrDefault().ToString("X")) ?? string.Empty);
					pixelService.SendPixelAsync(new Pixel(source, dictionary)).FireAndForgetSafe();
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Couldn't open MS Store link: " + ex);
			}
		}
	}
}
