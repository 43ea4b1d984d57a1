/*
 * A check box whose template carries an info icon: an image looked up as a resource by key, and a
 * tooltip that a mouse press on the icon toggles open and shut. OnApplyTemplate finds the icon's
 * border, hooks its press handler and pushes in the current image and tooltip. The property-change
 * callbacks and Loaded apply later values. A static list shared by every instance records which
 * tooltips a press opened, so CloseAllOpenTooltips can shut them together. IsClickOnIcon lets
 * callers tell whether an input source lies inside the icon.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorveDor.Installer
{
	public class CheckBoxWithInfo : CheckBox
	{
		/// <summary>
		/// One list for all instances; an entry stays until its tooltip is toggled shut, the
		/// control unloads, or CloseAllOpenTooltips clears the list.
		/// </summary>
		private static readonly List<CheckBoxWithInfo> instancesWithOpenTooltips = new List<CheckBoxWithInfo>();

		private Border infoIconBorder;

		public static readonly DependencyProperty IconResourceKeyProperty = DependencyProperty.Register("IconResourceKey", typeof(string), typeof(CheckBoxWithInfo), new PropertyMetadata("Info_Recolorable_16DrawingImage", OnIconResourceKeyChanged));

		public static readonly DependencyProperty IconToolTipProperty = DependencyProperty.Register("IconToolTip", typeof(object), typeof(CheckBoxWithInfo), new PropertyMetadata(null, OnIconToolTipChanged));

		public string IconResourceKey
		{
			get
			{
				return (string)GetValue(IconResourceKeyProperty);
			}
			set
			{
				SetValue(IconResourceKeyProperty, value);
			}
		}

		public object IconToolTip
		{
			get
			{
				return GetValue(IconToolTipProperty);
			}
			set
			{
				SetValue(IconToolTipProperty, value);
			}
		}

		static CheckBoxWithInfo()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckBoxWithInfo), new FrameworkPropertyMetadata(typeof(CheckBoxWithInfo)));
		}

		public CheckBoxWithInfo()
		{
			base.Loaded += OnLoaded;
			base.Unloaded += CheckBoxWithInfo_Unloaded;
		}

		private static void OnIconResourceKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is CheckBoxWithInfo checkBoxWithInfo)
			{
				checkBoxWithInfo.UpdateInfoImage();
			}
		}

		private static void OnIconToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is CheckBoxWithInfo checkBoxWithInfo)
			{
				checkBoxWithInfo.UpdateIconToolTip();
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			UpdateInfoImage();
		}

		public override void OnApplyTemplate()
		{
			// Detaches from the border of the previous template so a re-applied template does not
			// leave the handler on an old element.
			if (infoIconBorder != null)
			{
				infoIconBorder.PreviewMouseDown -= InfoIcon_PreviewMouseDown;
				infoIconBorder = null;
			}
			base.OnApplyTemplate();
			UpdateInfoImage();
			infoIconBorder = GetTemplateChild("InfoIconBorder") as Border;
			if (infoIconBorder != null)
			{
				infoIconBorder.PreviewMouseDown += InfoIcon_PreviewMouseDown;
				UpdateIconToolTip();
			}
		}

		private void UpdateInfoImage()
		{
			// If the template part is absent, the key is empty or the resource is missing or not
			// an ImageSource, the image keeps its current source.
			if (GetTemplateChild("InfoImage") is Image image && !string.IsNullOrEmpty(IconResourceKey) && TryFindResource(IconResourceKey) is ImageSource source)
			{
				image.Source = source;
			}
		}

		private void UpdateIconToolTip()
		{
			if (infoIconBorder != null)
			{
				if (IconToolTip != null)
				{
					// Once a press has created a ToolTip, only its Content is replaced, so an open
					// tooltip stays open with the new content.
					if (!(infoIconBorder.ToolTip is ToolTip toolTip))
					{
						infoIconBorder.ToolTip = IconToolTip;
					}
					else
					{
						toolTip.Content = IconToolTip;
					}
				}
				else
				{
					infoIconBorder.ToolTip = null;
				}
			}
		}

		private void InfoIcon_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Marked handled before any check, so the bubbling mouse-down the check box would
			// react to is skipped, even when there is no tooltip.
			e.Handled = true;
			if (infoIconBorder == null || IconToolTip == null)
			{
				return;
			}
			// The first press swaps the plain tooltip content for a ToolTip with StaysOpen set, so
			// it stays up until pressed again.
			if (!(infoIconBorder.ToolTip is ToolTip toolTip))
			{
				toolTip = new ToolTip
				{
					Content = IconToolTip,
					StaysOpen = true
				};
				infoIconBorder.ToolTip = toolTip;
			}
			bool isOpen = toolTip.IsOpen;
			toolTip.IsOpen = !isOpen;
			if (toolTip.IsOpen)
			{
				if (!instancesWithOpenTooltips.Contains(this))
				{
					instancesWithOpenTooltips.Add(this);
				}
			}
			else
			{
				instancesWithOpenTooltips.Remove(this);
			}
		}

		public bool IsClickOnIcon(DependencyObject source)
		{
			if (infoIconBorder == null)
			{
				return false;
			}
			DependencyObject parent = source;
			// Walks visual parents upward: a press on the image inside the border reaches the
			// border and returns true.
			while (parent != null)
			{
				if (parent == infoIconBorder)
				{
					return true;
				}
				parent = VisualTreeHelper.GetParent(parent);
			}
			return false;
		}

		private void CheckBoxWithInfo_Unloaded(object sender, RoutedEventArgs e)
		{
			// Only forgets the instance; the tooltip itself is not closed here.
			instancesWithOpenTooltips.Remove(this);
		}

		public static void CloseAllOpenTooltips()
		{
			List<CheckBoxWithInfo> list = new List<CheckBoxWithInfo>(instancesWithOpenTooltips);
			foreach (CheckBoxWithInfo item in list)
			{
				if (item.infoIconBorder != null && item.infoIconBorder.ToolTip is ToolTip toolTip && toolTip.IsOpen)
				{
					toolTip.IsOpen = false;
				}
			}
			// Cleared even for entries whose tooltip was already shut.
			instancesWithOpenTooltips.Clear();
		}
	}
}
