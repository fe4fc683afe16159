/*
 * Generic MAUI behavior base that stores the control it is attached to and keeps its own
 * BindingContext equal to that control's. It copies the context on attach and again on every
 * change of the control's context, and on detach it removes the handler and clears
 * AssociatedObject.
 */
using System;
using Microsoft.Maui.Controls;

namespace BellaNiaTel
{
    public class BehaviorBase<T> : Behavior<T> where T : BindableObject
    {
        public T AssociatedObject
        {
            get;
            private set;
        }

        protected override void OnAttachedTo(T bindable)
        {
            base.OnAttachedTo(bindable);
            AssociatedObject = bindable;

            if (bindable.BindingContext != null)
            {
                BindingContext = bindable.BindingContext;
            }

            // Removed again in OnDetachingFrom; until then the control's event keeps a reference
            // to this behavior and keeps calling it.
            bindable.BindingContextChanged += OnBindingContextChanged;
        }

        protected override void OnDetachingFrom(T bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            AssociatedObject = null;
        }

        void OnBindingContextChanged(object sender, EventArgs e)
        {
            OnBindingContextChanged();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            BindingContext = AssociatedObject.BindingContext;
        }
    }
}
