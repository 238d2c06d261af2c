/*
 * A menu item that keeps the default MenuItem style and also reports the Toggle pattern to
 * automation, so screen readers can read and change its checked state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace SelsaRel.App.Controls
{
    public sealed class CommandMenuItem : MenuItem
    {
        public CommandMenuItem()
        {
            // A subclass would otherwise look for a style keyed by its own type; a resource
            // reference to typeof(MenuItem) uses the menu item style and follows changes to it.
            SetResourceReference(StyleProperty, typeof(MenuItem));
        }

        protected override AutomationPeer OnCreateAutomationPeer() =>
            new CommandMenuItemAutomationPeer(this);

        private sealed class CommandMenuItemAutomationPeer : MenuItemAutomationPeer, IToggleProvider
        {
            public CommandMenuItemAutomationPeer(CommandMenuItem owner) : base(owner) { }

            /// <summary>
            /// Toggle goes through the invoke pattern, so a toggle acts like a click on the item.
            /// </summary>
            void IToggleProvider.Toggle() => ((IInvokeProvider)this).Invoke();

            /// <summary>
            /// Reports only On or Off from IsChecked, never Indeterminate.
            /// </summary>
            ToggleState IToggleProvider.ToggleState =>
                ((CommandMenuItem)Owner).IsChecked ? ToggleState.On : ToggleState.Off;
        }
    }
}
