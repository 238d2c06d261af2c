/*
 * Loads the markup of a single Unitize command button; there is no further logic.
 */
using System.Windows;
using System.Windows.Controls;
using SelsaRel.App.ViewModels;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Views
{
	public partial class UnitizeButtons : UserControl
	{
		public UnitizeButtons()
		{
			InitializeComponent();
		}
	}
}
