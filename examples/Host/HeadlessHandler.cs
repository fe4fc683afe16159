using Microsoft.Maui.Graphics;

namespace BellaNiaHost;

/// <summary>
/// A handler with no platform view. It only carries the MauiContext, which MAUI looks up through
/// element handlers (alert subscription, dispatcher, services), and passes handler commands
/// such as Application's "Terminate" and "OpenWindow" to the host.
/// </summary>
public sealed class HeadlessHandler : IViewHandler
{
    private readonly Action<IElement, string, object> _onInvoke;

    public HeadlessHandler(IMauiContext mauiContext, Action<IElement, string, object> onInvoke = null)
    {
        MauiContext = mauiContext;
        _onInvoke = onInvoke;
    }

    public object PlatformView => null;

    public IElement VirtualView { get; private set; }

    IView IViewHandler.VirtualView => VirtualView as IView;

    public IMauiContext MauiContext { get; private set; }

    public bool HasContainer { get; set; }

    public object ContainerView => null;

    public void SetMauiContext(IMauiContext mauiContext)
    {
        MauiContext = mauiContext;
    }

    public void SetVirtualView(IElement view)
    {
        VirtualView = view;
    }

    public void UpdateValue(string property)
    {
    }

    public void Invoke(string command, object args = null)
    {
        _onInvoke?.Invoke(VirtualView, command, args);
    }

    public void DisconnectHandler()
    {
        VirtualView = null;
    }

    public Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
        return Size.Zero;
    }

    public void PlatformArrange(Rect frame)
    {
    }
}
