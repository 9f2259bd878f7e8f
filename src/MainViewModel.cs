/*
 * The main window's state, free of WPF types: every setting that AppSettings saves and
 * ImageConverterService reads, the input list, batch conversion, the preview and the presets.
 * Dialogs and windows stay in MainWindow, which shows errors and previews through two events.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;

namespace SimpleImageConverter
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Both services are created with the view model and kept for its whole lifetime. Each
        /// conversion call receives this instance.
        /// </summary>
        private readonly ImageConverterService _converter = new();
        private readonly SettingsService _settingsService = new();
        /// <summary>
        /// Presets keyed by name. LoadAsync replaces this dictionary wholesale, and SavePresetAsync
        /// writes it back in full. PresetNames mirrors its keys for binding.
        /// </summary>
        private Dictionary<string, AppSettings> _presets = new();

        /// <summary>
        /// The toolkit turns each field into a public property (SelectedFormat from
        /// _selectedFormat) that raises PropertyChanged when set.
        /// </summary>
        [ObservableProperty] private OutputFormat _selectedFormat;
        [ObservableProperty] private int _avifWebpQuality;
        [ObservableProperty] private int _avifSpeed;
        [ObservableProperty] private bool _avifWebpLossless;
        [ObservableProperty] private int _webpMethod;
        [ObservableProperty] private int _jpegQuality;
        [ObservableProperty] private int _pngCompressLevel;
        /// <summary>
        /// Maps an icon size to whether it is chosen. Changing an entry in place raises no change
        /// notification; only assigning a new dictionary does.
        /// </summary>
        [ObservableProperty] private Dictionary<int, bool> _icoSizes = new();
        [ObservableProperty] private bool _resizeEnabled;
        /// <summary>
        /// Kept as text so a box can be left empty; the tests resize with only a width given.
        /// </summary>
        [ObservableProperty] private string _resizeWidth = "";
        [ObservableProperty] private string _resizeHeight = "";
        [ObservableProperty] private bool _wmEnabled;
        [ObservableProperty] private bool _wmIsTextType;
        [ObservableProperty] private string _wmText = "";
        [ObservableProperty] private string? _wmFontFamilyName;
        [ObservableProperty] private int _wmFontSize;
        [ObservableProperty] private string _wmColor = "";
        [ObservableProperty] private string _wmImagePath = "";
        [ObservableProperty] private int _wmOpacity;
        [ObservableProperty] private Gravity _wmPosition;
        [ObservableProperty] private int _wmPadding;
        [ObservableProperty] private bool _preserveExif;
        [ObservableProperty] private bool _removeGps;
        [ObservableProperty] private bool _removeAllExif;
        [ObservableProperty] private bool _outputToSameFolder;
        [ObservableProperty] private bool _outputToSubfolder;
        [ObservableProperty] private bool _outputToCustomFolder;
        [ObservableProperty] private string _customOutputDirectory = "";
        [ObservableProperty] private string _filenameSuffix = "";
        [ObservableProperty] private bool _debugMode;
        [ObservableProperty] private PdfPageMode _selectedPdfPageMode;
        /// <summary>
        /// Page numbers start at 1, and the range is written as first-last, as in "2-3".
        /// </summary>
        [ObservableProperty] private int _pdfSinglePage = 1;
        [ObservableProperty] private string _pdfPageRange = "1-1";

        /// <summary>
        /// Setting this re-evaluates CanPreview, which enables or disables the preview command.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviewCommand))]
        private ImageFile? _selectedFile;

        [ObservableProperty] private string? _selectedPresetName;

        // ImageMagick が caption: の Font に受け付ける名前
        public List<string> SystemFontNames { get; } = MagickNET.FontNames.ToList();
        public ObservableCollection<ImageFile> Files { get; } = new();
        public ObservableCollection<string> PresetNames { get; } = new();

        // 透かし位置の選択肢
        public Dictionary<Gravity, string> WmPositions { get; } = new()
        {
            [Gravity.Northwest] = "左上", [Gravity.North] = "上", [Gravity.Northeast] = "右上",
            [Gravity.West] = "左", [Gravity.Center] = "中央", [Gravity.East] = "右",
            [Gravity.Southwest] = "左下", [Gravity.South] = "下", [Gravity.Southeast] = "右下"
        };

        // タイトルと本文でエラー表示を、元画像・変換後・ファイル名でプレビュー表示をウィンドウに頼む
        public event Action<string, string>? ErrorRaised;
        public event Action<byte[], byte[], string>? PreviewReady;

        /// <summary>
        /// Starts from the values of a fresh AppSettings, so every instance has the same defaults
        /// before or without LoadAsync. The tests compare against new MainViewModel() for that
        /// reason.
        /// </summary>
        public MainViewModel() => new AppSettings().ApplyToViewModel(this);

        // 起動時: 保存された設定とプリセットを読み込む
        public async Task LoadAsync()
        {
            (await _settingsService.LoadSettingsAsync()).ApplyToViewModel(this);
            // The loaded dictionary replaces the previous one, and its keys are appended to
            // PresetNames in enumeration order.
            _presets = await _settingsService.LoadPresetsAsync();
            foreach (var name in _presets.Keys) PresetNames.Add(name);
        }

        // 終了時: 現在の設定を保存する
        public Task SaveSettingsAsync() => _settingsService.SaveSettingsAsync(AppSettings.FromViewModel(this));

        // 同名のプリセットは上書きする。空の名前（キャンセル）は保存しない
        public async Task SavePresetAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // An existing name is only overwritten here, so saving never adds the same name to
            // PresetNames twice.
            if (!_presets.ContainsKey(name)) PresetNames.Add(name);
            // Stores a snapshot of the current values under the name before the whole set is
            // written out.
            _presets[name] = AppSettings.FromViewModel(this);
            await _settingsService.SavePresetsAsync(_presets);
        }

        partial void OnSelectedPresetNameChanged(string? value)
        {
            // Null, or a name with no preset, leaves the settings untouched.
            if (value != null && _presets.TryGetValue(value, out var preset)) preset.ApplyToViewModel(this);
        }

        public void AddFiles(IEnumerable<string> paths)
        {
            // Paths that are not existing files, such as folders, are dropped silently. The size
            // is read once, when the file is added.
            foreach (var path in paths.Where(File.Exists)) Files.Add(new ImageFile(path, new FileInfo(path).Length));
        }

        [RelayCommand]
        private void ClearFiles() => Files.Clear();

        // 1件ずつ変換し、失敗しても残りを続け、最後に失敗をまとめて表示する
        [RelayCommand]
        private async Task ConvertAsync()
        {
            var errors = new StringBuilder();
            foreach (var file in Files)
            {
                // Statuses change one file at a time, in list order.
                file.Status = "変換中";
                try
                {
                    // Kept inside the try, so a failure to build or create the output folder is
                    // also recorded as this file's error.
                    string outputPath = GetOutputPath(file.FilePath);
                    // Task.Run keeps the conversion off the calling thread and unwraps the
                    // returned task, so the await ends only when the file has been written.
                    await Task.Run(() => _converter.ConvertImageToFileAsync(file.FilePath, outputPath, this));
                    file.Status = "完了";
                }
                catch (Exception ex)
                {
                    file.Status = "エラー";
                    errors.AppendLine($"{file.FileName}: {Describe(ex)}");
                }
            }
            // Shows one report for the whole batch, with one "name: message" line per failed file;
            // nothing is shown when all files succeed.
            if (errors.Length > 0) ErrorRaised?.Invoke("変換エラー", errors.ToString());
        }

        [RelayCommand(CanExecute = nameof(CanPreview))]
        private async Task PreviewAsync()
        {
            // Cannot be null here, because the command only runs while CanPreview holds.
            var file = SelectedFile!;
            try
            {
                // The untouched original and the converted result are produced separately, each
                // off the calling thread, and then sent together.
                var original = await Task.Run(() => _converter.GetPreviewBytesAsync(file.FilePath));
                var processed = await Task.Run(() => _converter.ConvertImageInMemoryAsync(file.FilePath, this));
                PreviewReady?.Invoke(original, processed, file.FileName);
            }
            catch (Exception ex)
            {
                ErrorRaised?.Invoke("プレビューエラー", Describe(ex));
            }
        }

        private bool CanPreview() => SelectedFile != null;

        // デバッグモードでは例外の全文を出す
        private string Describe(Exception ex) => DebugMode ? ex.ToString() : ex.Message;

        // 出力先フォルダ（無ければ作成）＋元のファイル名＋接尾辞＋形式の拡張子
        private string GetOutputPath(string inputPath)
        {
            // A custom folder wins over the subfolder, which wins over the input's own folder;
            // when no option is on, the input's folder is used. An empty custom folder makes
            // CreateDirectory throw, which ConvertAsync records as that file's error.
            string dir = OutputToCustomFolder ? CustomOutputDirectory
                : OutputToSubfolder ? Path.Combine(Path.GetDirectoryName(inputPath)!, "converted")
                : Path.GetDirectoryName(inputPath)!;
            Directory.CreateDirectory(dir);
            // JPEG is the only format whose extension is not just its lower-cased name: WebP gives
            // .webp, but JPEG gives .jpg.
            string ext = SelectedFormat == OutputFormat.JPEG ? ".jpg" : "." + SelectedFormat.ToString().ToLowerInvariant();
            // Example: C:\img\a.png with the subfolder option, suffix _s and WebP becomes
            // C:\img\converted\a_s.webp.
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(inputPath) + FilenameSuffix + ext);
        }
    }
}
