// Stand-in for the parts of Microsoft.Maui (Core) that FoxNotes calls: the element/view/handler
// interfaces, Thickness, CornerRadius and the small enums. Plain values, no platform code.
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    public interface IElement
    {
        IElementHandler? Handler { get; set; }
    }

    public interface IView : IElement
    {
        new IViewHandler? Handler { get; set; }
        void InvalidateMeasure();
    }

    public interface ILayout : IView
    {
        Size CrossPlatformMeasure(double widthConstraint, double heightConstraint);
        Size CrossPlatformArrange(Rect bounds);
    }

    public interface IApplication : IElement
    {
    }

    public interface IActivationState
    {
    }

    public interface IElementHandler
    {
        object? PlatformView { get; }
        IElement? VirtualView { get; }
        void SetVirtualView(IElement view);
        void DisconnectHandler();
    }

    public interface IViewHandler : IElementHandler
    {
        new IView? VirtualView { get; }
    }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public static implicit operator Thickness(double uniformSize) => new(uniformSize);
    }

    public readonly record struct CornerRadius(double TopLeft, double TopRight, double BottomLeft, double BottomRight)
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
    }

    /// <summary>
    /// Only two members are defined, so default(LineBreakMode) is WordWrap here, whereas MAUI's
    /// first member is NoWrap.
    /// </summary>
    public enum LineBreakMode { WordWrap, TailTruncation }
    public enum TextAlignment { Start, Center }
    public enum ScrollOrientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum ReturnType { Default, Search }
    public enum ClearButtonVisibility { Never, WhileEditing }

    public class TouchEventArgs : EventArgs
    {
        public TouchEventArgs(PointF[] touches) => Touches = touches;

        public PointF[] Touches { get; }
    }
}

namespace Microsoft.Maui.Layouts
{
    public enum FlexDirection { Row, Column }
    public enum FlexWrap { NoWrap, Wrap }
    public enum FlexJustify { Start }
    public enum FlexAlignItems { Stretch, Center, Start }
    public enum FlexAlignContent { Stretch, Center }
}
