/*
 * Adds log files to the recordings list, either through a file picker or by dragging files onto
 * the view, and copies one recording to a place the user chooses. Both import routes turn the
 * chosen storage items into local file paths and pass them to the view model's ImportFiles. Export
 * streams the recording's file into the picked target and reports any failure through the main
 * window's status line.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelvaVio.V3.Desktop.ViewModels;

namespace PelvaVio.V3.Desktop.Views
{
    public partial class RecordingsView : UserControl
    {
        public RecordingsView()
        {
            InitializeComponent();
            DragDrop.SetAllowDrop(this, true);
            // Listening in the tunnel phase as well as the bubble phase lets this view see drag
            // events before child controls can handle them.
            AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        }

        // Import one or more .kdlog files from anywhere on disk (exported/shared from the phone app).
        private async void OnImport(object sender, RoutedEventArgs e)
        {
            if (DataContext is not RecordingsViewModel vm) return;
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;

            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import log",
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("PelvaVio log") { Patterns = new[] { "*.kdlog" } } },
            });
            // If nothing was chosen, including when the picker was cancelled, the list is left
            // unchanged.
            if (files.Count == 0) return;
            vm.ImportFiles(LocalPaths(files));
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Copy is offered only when the drag carries files, so any other content shows the
            // no-drop cursor.
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDrop(object? sender, DragEventArgs e)
        {
            if (DataContext is not RecordingsViewModel vm) return;
            var items = e.Data.GetFiles();
            if (items == null) return;
            vm.ImportFiles(LocalPaths(items));
        }

        /// <summary>
        /// Items without a file-system path come back from TryGetLocalPath as null or empty, and
        /// this filter drops them. A mixed drop therefore imports only the local files, and the !
        /// only silences the nullable warning.
        /// </summary>
        private static IEnumerable<string> LocalPaths(IEnumerable<IStorageItem> items) =>
            items.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p))!;

        private async void OnExport(object? sender, RoutedEventArgs e)
        {
            // The row's button carries its RecordingItem as DataContext, so the handler knows
            // which recording to export without any list selection.
            if ((sender as Control)?.DataContext is not RecordingItem item) return;
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            try
            {
                var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Export log",
                    SuggestedFileName = item.Name + ".kdlog",
                    DefaultExtension = "kdlog",
                    FileTypeChoices = new[] { new FilePickerFileType("PelvaVio log") { Patterns = new[] { "*.kdlog" } } },
                });
                if (file == null) return;
                // Both streams are disposed when the try block exits, even if the copy throws, so
                // the target is closed before the catch reports the error.
                await using var src = File.OpenRead(item.Path);
                await using var dst = await file.OpenWriteAsync();
                await src.CopyToAsync(dst);
            }
            // A cancelled picker returns null above; a missing log or a failed copy is shown.
            catch (Exception ex) { (top.DataContext as MainWindowViewModel)?.SetStatus("Export failed: " + ex.Message); }
        }
    }
}
