/*
 * The main window: creates the view model as its DataContext, restores the saved settings and
 * presets at start and saves the settings on close. What needs WPF stays here: the file and
 * folder dialogs, dropped files, the preset name prompt, and the error and preview windows that
 * the view model asks for.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace SimpleImageConverter
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.ErrorRaised += (title, message) => new ErrorWindow(title, message) { Owner = this }.ShowDialog();
            _viewModel.PreviewReady += (original, processed, fileName) => new PreviewWindow(original, processed, fileName) { Owner = this }.Show();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) => await _viewModel.LoadAsync();

        // UI スレッドで待つとデッドロックするため、保存は別スレッドで実行して終わりを待つ
        private void Window_Closing(object? sender, CancelEventArgs e) => Task.Run(_viewModel.SaveSettingsAsync).Wait();

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "画像と PDF|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.avif;*.heic;*.ico;*.pdf|すべてのファイル|*.*"
            };
            if (dialog.ShowDialog(this) == true) _viewModel.AddFiles(dialog.FileNames);
        }

        private void FileList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _viewModel.AddFiles(paths);
        }

        private void BrowseWatermark_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "画像|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|すべてのファイル|*.*" };
            if (dialog.ShowDialog(this) == true) _viewModel.WmImagePath = dialog.FileName;
        }

        private void BrowseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog(this) == true) _viewModel.CustomOutputDirectory = dialog.FolderName;
        }

        private async void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            // キャンセルすると空文字が返り、何も保存されない
            await _viewModel.SavePresetAsync(Interaction.InputBox("プリセット名を入力してください。", "プリセットの保存"));
        }
    }
}
