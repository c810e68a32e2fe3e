// Stand-in for System.Windows.Interactivity: behaviors that attach to a DependencyObject through Interaction.Behaviors.

namespace System.Windows.Interactivity
{
    /// <summary>
    /// Freezable so that, inside a BehaviorCollection, bindings on the behavior's properties get the
    /// associated element as inheritance context (DataContext, ElementName).
    /// </summary>
    public abstract class Behavior : Freezable
    {
        internal abstract void Attach(DependencyObject dependencyObject);

        internal abstract void Detach();

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        protected virtual void OnAttached()
        {
        }

        internal override void Attach(DependencyObject dependencyObject)
        {
            if (!(dependencyObject is T associatedObject))
            {
                throw new InvalidOperationException($"{GetType().Name} can only be attached to {typeof(T).Name}.");
            }

            AssociatedObject = associatedObject;
            OnAttached();
        }

        internal override void Detach()
        {
            if (AssociatedObject == null)
            {
                return;
            }

            AssociatedObject = null;
        }
    }
}
