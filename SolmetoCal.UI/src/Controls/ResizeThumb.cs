/*
 * Resizes the Control in this thumb's DataContext from the edge the thumb sits on, which its own
 * VerticalAlignment and HorizontalAlignment give. Dragging the top or left edge also moves
 * Canvas.Top or Canvas.Left by the same amount, so the opposite edge stays where it was.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SolmetoCal.UI.Controls {
    public class ResizeThumb : Thumb {
        public ResizeThumb() {
            DragDelta += ResizeThumb_DragDelta;
        }

        private void ResizeThumb_DragDelta(object sender,
            DragDeltaEventArgs e) {
            if (DataContext is Control designerItem) {
                double actualHeight;
                double actualWidth;

                switch (VerticalAlignment) {
                    case VerticalAlignment.Top:
                        // The clamp limits shrinking so the height never goes below MinHeight.
                        // With ActualHeight 100, MinHeight 20 and a 90-pixel drag downward, only
                        // 80 is applied. Dragging upward gives a negative change, which grows the
                        // control without a limit.
                        actualHeight = Math.Min(e.VerticalChange,
                            designerItem.ActualHeight - designerItem.MinHeight);

                        var top = Canvas.GetTop(designerItem);
                        Canvas.SetTop(designerItem, top + actualHeight);
                        designerItem.Height -= actualHeight;
                        break;
                    case VerticalAlignment.Bottom:
                        // Dragging the bottom edge down is a positive change but should enlarge
                        // the control, so the change is negated before the same clamp.
                        actualHeight = Math.Min(-e.VerticalChange,
                            designerItem.ActualHeight - designerItem.MinHeight);

                        designerItem.Height -= actualHeight;
                        break;
                }

                // Stretch or Center alignment matches no case, so that axis is left unchanged.
                switch (HorizontalAlignment) {
                    case HorizontalAlignment.Left:
                        actualWidth = Math.Min(e.HorizontalChange,
                            designerItem.ActualWidth - designerItem.MinWidth);

                        var left = Canvas.GetLeft(designerItem);
                        Canvas.SetLeft(designerItem, left + actualWidth);
                        designerItem.Width -= actualWidth;
                        break;
                    case HorizontalAlignment.Right:
                        actualWidth = Math.Min(-e.HorizontalChange,
                            designerItem.ActualWidth - designerItem.MinWidth);

                        designerItem.Width -= actualWidth;
                        break;
                }
            }

            // The event is marked handled even when the DataContext is not a Control.
            e.Handled = true;
        }
    }
}
