/*
 * Bridges a named event of the attached view to an ICommand. The event is looked up by reflection
 * on the view's runtime type when the behavior attaches, and again whenever EventName changes
 * after attaching. A delegate of that event's handler type, bound to OnEvent, is then subscribed,
 * and detaching unsubscribes it. A name the view has no event for throws ArgumentException at
 * registration.
 */
using System.Reflection;
using System.Windows.Input;

namespace BellaNiaTel;

/// <summary>
/// Runs Command when the attached view raises the event named by EventName, passing
/// CommandParameter, or the event's arguments when no parameter is set. Pages use it to raise
/// their LoadedXxx commands from the Loaded event.
/// </summary>
public class EventToCommandBehavior : BehaviorBase<View>
{
    public static readonly BindableProperty EventNameProperty =
        BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null, propertyChanged: OnEventNameChanged);

    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

    /// <summary>
    /// Looked up once. OnEvent's (object, object) signature lets it bind to any handler type whose
    /// sender and argument types are reference types.
    /// </summary>
    private static readonly MethodInfo s_onEventMethod =
        typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);

    private EventInfo _eventInfo;
    private Delegate _eventHandler;

    public string EventName
    {
        get => (string)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    protected override void OnAttachedTo(View bindable)
    {
        base.OnAttachedTo(bindable);
        // RegisterEvent reads AssociatedObject, so it runs after the base call.
        RegisterEvent(EventName);
    }

    protected override void OnDetachingFrom(View bindable)
    {
        // Unsubscribes before the base call, while DeregisterEvent can still use AssociatedObject.
        DeregisterEvent();
        base.OnDetachingFrom(bindable);
    }

    private static void OnEventNameChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var behavior = (EventToCommandBehavior)bindable;
        // Before attaching there is nothing to subscribe to; OnAttachedTo registers the current
        // name later.
        if (behavior.AssociatedObject == null)
        {
            return;
        }
        behavior.DeregisterEvent();
        behavior.RegisterEvent((string)newValue);
    }

    private void RegisterEvent(string name)
    {
        // A blank or unset EventName leaves the behavior without a subscription.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        _eventInfo = AssociatedObject.GetType().GetRuntimeEvent(name)
            ?? throw new ArgumentException($"EventToCommandBehavior: {AssociatedObject.GetType().Name} has no event '{name}'.");
        _eventHandler = s_onEventMethod.CreateDelegate(_eventInfo.EventHandlerType, this);
        _eventInfo.AddEventHandler(AssociatedObject, _eventHandler);
    }

    private void DeregisterEvent()
    {
        if (_eventInfo != null && _eventHandler != null && AssociatedObject != null)
        {
            _eventInfo.RemoveEventHandler(AssociatedObject, _eventHandler);
        }
        _eventInfo = null;
        _eventHandler = null;
    }

    private void OnEvent(object sender, object eventArgs)
    {
        // An explicit CommandParameter wins. For example, a Loaded event with no parameter set
        // passes its EventArgs.
        var parameter = CommandParameter ?? eventArgs;
        if (Command != null && Command.CanExecute(parameter))
        {
            Command.Execute(parameter);
        }
    }
}
