using System;
using System.Windows.Input;

namespace LorveDor.Installer
{
    /// <summary>
    /// Minimal <see cref="ICommand"/> that invokes an <see cref="Action"/> on execute and never disables itself.
    /// Used by the X86 deprecation view to wire a link inside message text to a handler in code behind.
    /// </summary>
    internal class InlineCommand : ICommand
    {
        private readonly Action action;

        public InlineCommand(Action action)
        {
            this.action = action;
        }

#pragma warning disable CS0067 // The event 'InlineCommand.CanExecuteChanged' is never used
        /// <summary>
        /// Never raised, because CanExecute never changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged;
#pragma warning restore CS0067 // The event 'InlineCommand.CanExecuteChanged' is never used

        public bool CanExecute(object? parameter) => true;

        /// <summary>
        /// The parameter is ignored. A null action fails only when the command executes.
        /// </summary>
        public void Execute(object? parameter) => action();
    }
}
