// Stand-in for the MahApps.Metro library, which no registry here serves: only the HamburgerMenu
// members this app calls. A pane lists the items (narrow while IsPaneOpen is false); picking one
// shows it as Content, through ContentTemplate, and raises ItemInvoked.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
	public enum SplitViewDisplayMode { CompactInline }

	public class HamburgerMenu : ContentControl
	{
		static HamburgerMenu()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(HamburgerMenu), new FrameworkPropertyMetadata(typeof(HamburgerMenu)));
		}

		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(HamburgerMenu), new PropertyMetadata(null, (d, e) => ((HamburgerMenu)d).ShowSelected()));
		public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(HamburgerMenu));
		public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(HamburgerMenu), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((HamburgerMenu)d).ShowSelected()));
		public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(nameof(IsPaneOpen), typeof(bool), typeof(HamburgerMenu), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty DisplayModeProperty = DependencyProperty.Register(nameof(DisplayMode), typeof(SplitViewDisplayMode), typeof(HamburgerMenu));

		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
		public bool IsPaneOpen { get => (bool)GetValue(IsPaneOpenProperty); set => SetValue(IsPaneOpenProperty, value); }
		public SplitViewDisplayMode DisplayMode { get => (SplitViewDisplayMode)GetValue(DisplayModeProperty); set => SetValue(DisplayModeProperty, value); }

		public event EventHandler<HamburgerMenuItemInvokedEventArgs> ItemInvoked;

		private void ShowSelected()
		{
			var item = ItemsSource?.Cast<object>().ElementAtOrDefault(SelectedIndex);
			if (item == null)
				return;
			Content = item;
			ItemInvoked?.Invoke(this, new HamburgerMenuItemInvokedEventArgs { InvokedItem = item });
		}
	}

	public class HamburgerMenuIconItem
	{
		public string Label { get; set; }
		public object Icon { get; set; }
		public object Tag { get; set; }
	}

	public class HamburgerMenuItemCollection : ObservableCollection<HamburgerMenuIconItem>
	{
	}

	public class HamburgerMenuItemInvokedEventArgs : EventArgs
	{
		public object InvokedItem { get; set; }
		public bool IsItemOptions { get; set; }
	}

	public class ItemClickEventArgs : EventArgs
	{
	}
}
