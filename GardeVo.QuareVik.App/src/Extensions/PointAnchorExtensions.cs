/*
 * Maps a pan-and-zoom point anchor to its zoom toolbar button. GetAnchor is a static extension
 * member, so it takes the anchor as a nullable argument. Null, or any anchor value outside the
 * eight listed directions, yields null.
 */
using Avalonia.Controls.PanAndZoom;

namespace GardeVo.QuareVik.App.Extensions;

public static class PointAnchorExtensions
{
    extension(PointAnchor anchor)
    {
        public static ZoomToolBarButton? GetAnchor(PointAnchor? value)
        {
            return value switch
            {
                PointAnchor.Top => ZoomToolBarButton.ZoomTop,
                PointAnchor.Bottom => ZoomToolBarButton.ZoomBottom,
                PointAnchor.Left => ZoomToolBarButton.ZoomLeft,
                PointAnchor.Right => ZoomToolBarButton.ZoomRight,
                PointAnchor.TopLeft => ZoomToolBarButton.ZoomTopLeft,
                PointAnchor.TopRight => ZoomToolBarButton.ZoomTopRight,
                PointAnchor.BottomRight => ZoomToolBarButton.ZoomBottomRight,
                PointAnchor.BottomLeft => ZoomToolBarButton.ZoomBottomLeft,
                _ => null
            };
        }
    }
}
