using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// This class implements INotifyPropertyChanged and also checks in debug mode whether property names passed to OnPropertyChanged are valid properties on the class.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Warns the developer if this object does not have a public property with the specified name. Calls to this method are removed in a Release build.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public virtual void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real, public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "ObservableObject invalid property name: " + propertyName;

                // This only throws when a subclass overrides ThrowOnInvalidPropertyName; the base
                // value stays false because nothing here assigns it.
                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
                else
                {
                    Debug.WriteLine(msg);
                }
            }
        }

        /// <summary>
        /// Returns whether an exception is thrown, or if the message is only logged,
        /// when an invalid property name is passed to the VerifyPropertyName method.
        /// The default value is false, but subclasses used by unit tests might
        /// override this property's getter to return true.
        /// </summary>
        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }

        /// <summary>
        /// Proxy for the protected onPropertyChangedMethod so that programmers can raise the event if needed out of the instance. E.g. if a child wants to notify listeners about changes in a parent.
        /// </summary>
        /// <param name="propertyName"></param>
        public virtual void RaisePropertyChanged(string propertyName)
        {
            // This goes through the virtual OnPropertyChanged so that subclass overrides also
            // apply to changes raised from outside.
            this.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Calls OnPropertyChanged for every specified property.
        /// </summary>
        /// <param name="propertyNames">Any number of property names as strings as comma separated list.</param>
        protected virtual void OnPropertiesChanged(params string[] propertyNames)
        {
            // Each name raises its own event, in the order given; an empty list raises none.
            foreach (string n in propertyNames)
                this.OnPropertyChanged(n);
        }

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copy the handler to a local first so that a subscriber removed on another thread
            // between the null check and the call cannot leave the call running on null.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // A null or empty name is passed through unchanged; WPF bindings read that as
                // every property having changed.
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
