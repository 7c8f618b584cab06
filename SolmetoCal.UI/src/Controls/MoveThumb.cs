/*
 * Moves a canvas-positioned control with the mouse: each DragDelta adds the drag's horizontal and
 * vertical change to the Canvas.Left and Canvas.Top of the Control held in this thumb's
 * DataContext.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SolmetoCal.UI.Controls {
    public class MoveThumb : Thumb {
        public MoveThumb() {
            DragDelta += MoveThumb_DragDelta;
        }

        private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e) {
            if (DataContext is Control designerItem) {
                var left = Canvas.GetLeft(designerItem);
                var top = Canvas.GetTop(designerItem);

                Canvas.SetLeft(designerItem, left + e.HorizontalChange);
                Canvas.SetTop(designerItem, top + e.VerticalChange);
            }
        }
    }
}
