/*
 * Window that hosts a viewer through its ViewerHost content control and gives itself keyboard
 * focus on activation when no element inside holds it.
 */
using System.Windows;
using System.Windows.Input;

namespace SelsaRel.App
{
    public partial class FloatingViewerWindow : Window
    {
        public FloatingViewerWindow()
        {
            InitializeComponent();
            // On activation without keyboard focus inside, the focus moves to the window itself.
            Activated += (_, _) => { if (!IsKeyboardFocusWithin) Keyboard.Focus(this); };
        }

        public System.Windows.Controls.ContentControl ViewerHost => Host;
    }
}
