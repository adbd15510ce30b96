/*
 * Event data that carries a wizard window view model to handlers.
 */
using System;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class WizardViewModelEventArgs : EventArgs
    {
        public WizardWindowViewModel Model { get; set; }
    }
}
