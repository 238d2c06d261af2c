/*
 * Keeps the thumbnail list's selection and the view model's CurrentPage in step in both
 * directions. A page change in the view model arrives through SelectionSyncRequested, or through
 * the rail becoming visible, and selects and scrolls to that thumbnail. A user selection in the
 * list calls NavigateTo. The _syncing flag marks selections made by code, so they are not sent
 * back as navigation. The DPI hooks pass the display scale to the PDF renderer and refresh the
 * visible thumbnails when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelsaRel.App.ViewModels;

namespace SelsaRel.App.Views
{
	public partial class ThumbnailRail : UserControl
	{
		private MainViewModel? _viewModel;
		/// <summary>
		/// True only while SyncSelection sets SelectedIndex.
		/// </summary>
		private bool _syncing;

		public ThumbnailRail()
		{
			InitializeComponent();
			DataContextChanged += OnDataContextChanged;
			// Re-sync the selection when the rail becomes visible: the current page may have
			// changed while it was hidden.
			IsVisibleChanged += (_, _) =>
			{
				if (IsVisible)
				{
					SyncSelection();
				}
			};
			// The DPI is not reported as a change at load, so the initial scale is read here.
			Loaded += (_, _) => UpdateThumbnailScale(VisualTreeHelper.GetDpi(this));
		}

		protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
		{
			base.OnDpiChanged(oldDpi, newDpi);
			UpdateThumbnailScale(newDpi);
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The old view model is unsubscribed, so a replaced view model no longer drives this
			// rail.
			if (_viewModel is not null)
			{
				_viewModel.SelectionSyncRequested -= OnSelectionSyncRequested;
			}

			_viewModel = e.NewValue as MainViewModel;
			if (_viewModel is not null)
			{
				_viewModel.SelectionSyncRequested += OnSelectionSyncRequested;
			}
		}

		private void OnSelectionSyncRequested(object? sender, EventArgs e) => SyncSelection();

		// Thumbnails are rendered for the display's scale: the renderer gets the current scale and
		// the visible thumbnails are refreshed only when it reports a change.
		private void UpdateThumbnailScale(DpiScale dpi)
		{
			if (_viewModel is not null && _viewModel.Pdf.SetThumbnailDpiScale(dpi.DpiScaleX))
			{
				_viewModel.RefreshVisibleThumbnails();
			}
		}

		private void SyncSelection()
		{
			var viewModel = _viewModel;
			if (viewModel is null || !IsVisible)
			{
				return;
			}

			int page = viewModel.CurrentPage;
			// A page outside the loaded items, such as -1 or an index before the thumbnails exist,
			// leaves the selection unchanged.
			if (page < 0 || page >= List.Items.Count)
			{
				return;
			}

			// Setting SelectedIndex raises SelectionChanged synchronously; the flag keeps that
			// from calling NavigateTo. The finally block resets it even if the change throws.
			_syncing = true;
			try
			{
				List.SelectedIndex = page;
			}
			finally
			{
				_syncing = false;
			}

			List.ScrollIntoView(List.Items[page]);
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_syncing || _viewModel is null)
			{
				return;
			}

			// Navigation runs only when the selected page differs, so a selection that already
			// matches the current page causes no extra navigation.
			if (List.SelectedItem is ThumbnailItemViewModel item && item.PageIndex != _viewModel.CurrentPage)
			{
				_viewModel.NavigateTo(item.PageIndex);
			}
		}
	}
}
