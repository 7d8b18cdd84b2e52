/*
 * Code-behind for one stick tile whose drag handle starts a drag-and-drop of the tile's StickId,
 * but only in fleet mode. A press on the handle records the start point; once the mouse moves past
 * the system drag distance, an adorner labelled with the stick's name is added to the window's
 * adorner layer and DoDragDrop runs. During the drag each GiveFeedback moves the adorner to the
 * cursor, read through the Win32 GetCursorPos call. When DoDragDrop returns, the handler and
 * adorner are removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DorroRen.ViewModels;

namespace DorroRen.Views;

public partial class USBTileView : UserControl
{
    public USBTileView()
    {
        this.InitializeComponent();
        // The start point is taken relative to the handle, the same frame OnPreviewMouseMove
        // measures in.
        DragHandleIcon.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(DragHandleIcon);
        DragHandleIcon.PreviewMouseMove += OnPreviewMouseMove;
    }

    /// <summary>
    /// Custom data format naming the stick id in the drag payload; a drop target reads the id under
    /// this name.
    /// </summary>
    public const string DragFormat = "dorroren-stick";

    Point _dragStart;
    Controls.DragAdorner? _dragAdorner;
    AdornerLayer? _adornerLayer;

    void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Drag-and-drop assignment is fleet-only — don't even start one in
        // single-aircraft mode.
        if (!App.State.Fleet.Enabled) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var vm = DataContext as StickTileViewModel;
        if (vm == null) return;

        var pos = e.GetPosition(DragHandleIcon);
        // The drag starts only after the mouse has moved at least the system minimum on one axis,
        // so a plain click on the handle does nothing.
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // Add drag adorner to the window root
        if (System.Windows.Window.GetWindow(this)?.Content is UIElement root)
        {
            // A window without an adorner layer still drags, only without the floating label.
            _adornerLayer = AdornerLayer.GetAdornerLayer(root);
            if (_adornerLayer != null)
            {
                _dragAdorner = new Controls.DragAdorner(root, vm.DisplayName);
                _adornerLayer.Add(_dragAdorner);
                // Subscribe to GiveFeedback events for per-frame updates
                DragHandleIcon.GiveFeedback += OnGiveFeedback;
            }
        }

        var data = new DataObject(DragFormat, vm.StickId);
        // DoDragDrop blocks until the drop ends; finally removes the adorner and handler even if
        // the drag throws.
        try { System.Windows.DragDrop.DoDragDrop(DragHandleIcon, data, DragDropEffects.Move); }
        finally
        {
            // Unsubscribe and clean up
            DragHandleIcon.GiveFeedback -= OnGiveFeedback;
            if (_adornerLayer != null && _dragAdorner != null)
                _adornerLayer.Remove(_dragAdorner);
            _dragAdorner = null;
            _adornerLayer = null;
        }
    }

    /// <summary>
    /// Turning off default cursors and marking the event handled leaves the adorner as the visible
    /// drag feedback.
    /// </summary>
    void OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
        // Tell WPF not to use default cursors
        e.UseDefaultCursors = false;
        e.Handled = true;

        // Update the drag adorner position to follow the cursor
        if (_dragAdorner != null)
        {
            GetCursorPos(out var cursorPos);
            // GetCursorPos gives screen coordinates; PointFromScreen converts them into the
            // adorned root's space for UpdatePosition.
            var adornerPos = _dragAdorner.AdornedElement.PointFromScreen(new Point(cursorPos.X, cursorPos.Y));
            _dragAdorner.UpdatePosition(adornerPos);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Win32Point lpPoint);

    /// <summary>
    /// Two 32-bit ints in order, matching the Win32 POINT layout that GetCursorPos fills.
    /// </summary>
    private struct Win32Point
    {
        public int X;
        public int Y;
    }
}
