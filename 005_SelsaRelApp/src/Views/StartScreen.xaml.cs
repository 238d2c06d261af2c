/*
 * Loads the start screen and lets callers put keyboard focus on the Import button while the screen
 * is visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelsaRel.App.Views
{
	public partial class StartScreen : UserControl
	{
		public StartScreen()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Moves keyboard focus to the primary action (Import) while the screen is visible.
		/// Returns whether focus moved.
		/// </summary>
		public bool FocusPrimaryAction() => IsVisible && ImportButton.Focus();
	}
}
