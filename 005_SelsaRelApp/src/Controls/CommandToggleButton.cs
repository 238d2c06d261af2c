/*
 * Makes a toggle button whose click runs its command but never flips IsChecked, so the checked
 * state changes only through its binding or a direct set. The automation peer reports that bound
 * state and sends an automation Toggle down the same click path.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SelsaRel.App.Controls;

/// <summary>
/// A ToggleButton whose virtual <c>OnToggle()</c> is left empty, so
/// a click only runs its command through <c>ButtonBase.OnClick</c>
/// and the checked state follows its binding.
/// </summary>
public sealed class CommandToggleButton : ToggleButton
{
    public static readonly DependencyProperty LitBrushProperty =
        DependencyProperty.Register(nameof(LitBrush), typeof(Brush),
            typeof(CommandToggleButton),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The accent brush for the on state. Null by default.
    /// </summary>
    public Brush LitBrush
    {
        get => (Brush)GetValue(LitBrushProperty);
        set => SetValue(LitBrushProperty, value);
    }

    /// <summary>
    /// ToggleButton.OnClick still calls this before ButtonBase.OnClick raises Click and runs the
    /// command; with an empty body nothing here changes IsChecked.
    /// </summary>
    protected override void OnToggle() { }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new CommandToggleButtonAutomationPeer(this);

    private sealed class CommandToggleButtonAutomationPeer
        : ToggleButtonAutomationPeer, IToggleProvider
    {
        private readonly CommandToggleButton _owner;

        public CommandToggleButtonAutomationPeer(CommandToggleButton owner)
            : base(owner) => _owner = owner;

        ToggleState IToggleProvider.ToggleState =>
            _owner.IsChecked.GetValueOrDefault() ? ToggleState.On : ToggleState.Off;

        void IToggleProvider.Toggle()
        {
            // A disabled button refuses the request, which is what UI Automation expects from
            // Toggle.
            if (!IsEnabled())
                throw new ElementNotEnabledException();

            // Goes through OnClick instead of toggling, so an automation client runs the command
            // exactly as a mouse click does, and the reported state still waits for the binding.
            _owner.OnClick();
        }
    }
};
