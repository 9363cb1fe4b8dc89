// Stand-in for the gong-wpf-dragdrop library, which no registry here serves: only the attached
// properties and handler interfaces Pages/Tiles uses. A drag from an ItemsControl item starts a
// real WPF drag (System.Windows.DragDrop.DoDragDrop); the handlers are called on the way.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
	public interface IDragInfo
	{
		object SourceItem { get; }
		DragDropEffects Effects { get; set; }
		object Data { get; set; }
	}

	/// <summary>
	/// In gong-wpf-dragdrop the drop info also carries the target item, insert index, position and
	/// data. Here it has only the drag info and effects.
	/// </summary>
	public interface IDropInfo
	{
		IDragInfo DragInfo { get; }
		DragDropEffects Effects { get; set; }
	}

	/// <summary>
	/// The library's drop-hint info has members; in this stub the interface is empty.
	/// </summary>
	public interface IDropHintInfo
	{
	}

	public interface IDragSource
	{
		void StartDrag(IDragInfo dragInfo);
		bool CanStartDrag(IDragInfo dragInfo);
		void Dropped(IDropInfo dropInfo);
		void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);
		void DragCancelled();
		bool TryCatchOccurredException(Exception exception);
	}

	public interface IDropTarget
	{
		void DragEnter(IDropInfo dropInfo);
		void DragOver(IDropInfo dropInfo);
		void DragLeave(IDropInfo dropInfo);
		void Drop(IDropInfo dropInfo);
	}

	class DragInfo : IDragInfo
	{
		public object SourceItem { get; set; }
		public DragDropEffects Effects { get; set; }
		public object Data { get; set; }
		public IDragSource Handler;
	}

	class DropInfo : IDropInfo
	{
		public IDragInfo DragInfo { get; set; }
		public DragDropEffects Effects { get; set; }
	}

	public static class DragDrop
	{
		public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
			"IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));
		public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
			"IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));
		public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
			"DragHandler", typeof(IDragSource), typeof(DragDrop));
		public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
			"DropHandler", typeof(IDropTarget), typeof(DragDrop));

		public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
		public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
		public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
		public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
		public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);
		public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);
		public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
		public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

		static Point _start;
		static object _pressedItem;
		// The drag under way in this process, and the effect its target last chose.
		static DragInfo _drag;
		static DragDropEffects _effects;

		static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var element = (UIElement)d;
			element.PreviewMouseLeftButtonDown -= SourceMouseDown;
			element.PreviewMouseMove -= SourceMouseMove;
			if ((bool)e.NewValue)
			{
				element.PreviewMouseLeftButtonDown += SourceMouseDown;
				element.PreviewMouseMove += SourceMouseMove;
			}
		}

		static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var element = (UIElement)d;
			element.AllowDrop = (bool)e.NewValue;
			element.DragEnter -= TargetDragEnter;
			element.DragOver -= TargetDragOver;
			element.DragLeave -= TargetDragLeave;
			element.Drop -= TargetDrop;
			if ((bool)e.NewValue)
			{
				element.DragEnter += TargetDragEnter;
				element.DragOver += TargetDragOver;
				element.DragLeave += TargetDragLeave;
				element.Drop += TargetDrop;
			}
		}

		/// <summary>Remembers the item (of the ItemsControl) that the button went down on.</summary>
		static void SourceMouseDown(object sender, MouseButtonEventArgs e)
		{
			_start = e.GetPosition((IInputElement)sender);
			_pressedItem = null;
			if (sender is ItemsControl itemsControl && e.OriginalSource is DependencyObject source)
			{
				var container = ItemsControl.ContainerFromElement(itemsControl, source);
				var item = container == null ? null : itemsControl.ItemContainerGenerator.ItemFromContainer(container);
				if (item != DependencyProperty.UnsetValue) _pressedItem = item;
			}
		}

		/// <summary>Starts the drag once the pressed mouse has moved the system drag distance.</summary>
		static void SourceMouseMove(object sender, MouseEventArgs e)
		{
			var element = (UIElement)sender;
			if (_pressedItem == null || _drag != null) return;
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				_pressedItem = null;
				return;
			}
			var moved = e.GetPosition(element) - _start;
			if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
				Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

			var handler = GetDragHandler(element);
			var info = new DragInfo { SourceItem = _pressedItem, Handler = handler };
			_pressedItem = null;
			// Without a DragHandler no drag starts here, whereas gong-wpf-dragdrop falls back to
			// its default drag handler.
			if (handler == null) return;
			try
			{
				if (!handler.CanStartDrag(info)) return;
				handler.StartDrag(info);
				if (info.Effects == DragDropEffects.None || info.Data == null) return;
				_drag = info;
				_effects = DragDropEffects.None;
				var result = System.Windows.DragDrop.DoDragDrop(element, info.Data, info.Effects);
				if (result == DragDropEffects.None)
					handler.DragCancelled();
				else
					handler.DragDropOperationFinished(result, info);
			}
			catch (Exception ex)
			{
				if (!handler.TryCatchOccurredException(ex)) throw;
			}
			finally
			{
				_drag = null;
			}
		}

		/// <summary>Hands a drag event of this process's drag to the drop handler; its Effects go back to WPF.</summary>
		static void Target(object sender, DragEventArgs e, Action<IDropTarget, DropInfo> call)
		{
			var handler = GetDropHandler((UIElement)sender);
			// A target without a DropHandler ignores the drag here. The library would use its
			// default drop handler, which inserts or moves the dragged item.
			if (_drag == null || handler == null) return;
			var info = new DropInfo { DragInfo = _drag, Effects = _effects };
			call(handler, info);
			_effects = info.Effects;
			e.Effects = info.Effects;
			e.Handled = true;
		}

		static void TargetDragEnter(object sender, DragEventArgs e) => Target(sender, e, (h, i) => { h.DragEnter(i); h.DragOver(i); });
		static void TargetDragOver(object sender, DragEventArgs e) => Target(sender, e, (h, i) => h.DragOver(i));
		static void TargetDragLeave(object sender, DragEventArgs e) => Target(sender, e, (h, i) => h.DragLeave(i));
		static void TargetDrop(object sender, DragEventArgs e) => Target(sender, e, (h, i) =>
		{
			h.Drop(i);
			_drag.Handler.Dropped(i);
		});
	}
}
