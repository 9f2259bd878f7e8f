/*
 * Holds a flat, JSON-serializable copy of every user setting the main view model exposes, so the
 * settings can be saved and restored. FromViewModel reads each value off a MainViewModel into a
 * new snapshot, and ApplyToViewModel writes a snapshot's values back onto a view model in the same
 * order. The font name is the one value not copied straight back: it is first matched against the
 * view model's list of system fonts. The properties here and the two methods must be kept in step,
 * or a setting will silently stop being saved or restored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SimpleImageConverter
{
    // シリアライズ可能な設定スナップショット記録クラス。
    public class AppSettings
    {
        public OutputFormat SelectedFormat { get; set; } = OutputFormat.WebP;
        public int AvifWebpQuality { get; set; } = 80;
        public int AvifSpeed { get; set; } = 6;
        public bool AvifWebpLossless { get; set; }
        public int WebpMethod { get; set; } = 4;
        public int JpegQuality { get; set; } = 85;
        public int PngCompressLevel { get; set; } = 6;
        /// <summary>
        /// Maps each icon size to whether it is selected; System.Text.Json writes a dictionary with
        /// int keys as a JSON object whose keys are the sizes as text.
        /// </summary>
        public Dictionary<int, bool> IcoSizes { get; set; } = new() { [16] = true, [24] = false, [32] = true, [48] = true, [64] = false, [128] = false, [256] = true };
        public bool ResizeEnabled { get; set; }
        /// <summary>
        /// Width and height stay as raw text and are parsed only at conversion time, so an empty or
        /// non-numeric entry is kept as typed and means no limit on that side.
        /// </summary>
        public string ResizeWidth { get; set; } = "";
        public string ResizeHeight { get; set; } = "";
        public bool WmEnabled { get; set; }
        public bool WmIsTextType { get; set; } = true;
        public string WmText { get; set; } = "";
        public string WmFontFamilyName { get; set; } = "Arial";
        public int WmFontSize { get; set; } = 36;
        /// <summary>
        /// Kept without a leading '#'; the converter adds it before building the colour.
        /// </summary>
        public string WmColor { get; set; } = "FFFFFF";
        public string WmImagePath { get; set; } = "";
        public int WmOpacity { get; set; } = 50;
        /// <summary>
        /// Saved as the enum member's name rather than its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ImageMagick.Gravity WmPosition { get; set; } = ImageMagick.Gravity.Southeast;
        public int WmPadding { get; set; } = 10;
        public bool PreserveExif { get; set; } = true;
        public bool RemoveGps { get; set; }
        public bool RemoveAllExif { get; set; }
        public bool OutputToSameFolder { get; set; } = true;
        public bool OutputToSubfolder { get; set; }
        public bool OutputToCustomFolder { get; set; }
        public string CustomOutputDirectory { get; set; } = "";
        public string FilenameSuffix { get; set; } = "";
        public bool DebugMode { get; set; }

        // 現在の ViewModel の値をこのスナップショットにコピーするヘルパー。
        public static AppSettings FromViewModel(MainViewModel vm) => new AppSettings
        {
            SelectedFormat = vm.SelectedFormat,
            AvifWebpQuality = vm.AvifWebpQuality,
            AvifSpeed = vm.AvifSpeed,
            AvifWebpLossless = vm.AvifWebpLossless,
            WebpMethod = vm.WebpMethod,
            JpegQuality = vm.JpegQuality,
            PngCompressLevel = vm.PngCompressLevel,
            IcoSizes = new Dictionary<int, bool>(vm.IcoSizes),
            ResizeEnabled = vm.ResizeEnabled,
            ResizeWidth = vm.ResizeWidth,
            ResizeHeight = vm.ResizeHeight,
            WmEnabled = vm.WmEnabled,
            WmIsTextType = vm.WmIsTextType,
            WmText = vm.WmText,
            WmFontFamilyName = vm.WmFontFamilyName,
            WmFontSize = vm.WmFontSize,
            WmColor = vm.WmColor,
            WmImagePath = vm.WmImagePath,
            WmOpacity = vm.WmOpacity,
            WmPosition = vm.WmPosition,
            WmPadding = vm.WmPadding,
            PreserveExif = vm.PreserveExif,
            RemoveGps = vm.RemoveGps,
            RemoveAllExif = vm.RemoveAllExif,
            OutputToSameFolder = vm.OutputToSameFolder,
            OutputToSubfolder = vm.OutputToSubfolder,
            OutputToCustomFolder = vm.OutputToCustomFolder,
            CustomOutputDirectory = vm.CustomOutputDirectory,
            FilenameSuffix = vm.FilenameSuffix,
            DebugMode = vm.DebugMode
        };

        // このスナップショットの値を現在の ViewModel に適用するヘルパー。
        public void ApplyToViewModel(MainViewModel vm)
        {
            vm.SelectedFormat = this.SelectedFormat;
            vm.AvifWebpQuality = this.AvifWebpQuality;
            vm.AvifSpeed = this.AvifSpeed;
            vm.AvifWebpLossless = this.AvifWebpLossless;
            vm.WebpMethod = this.WebpMethod;
            vm.JpegQuality = this.JpegQuality;
            vm.PngCompressLevel = this.PngCompressLevel;
            vm.IcoSizes = new Dictionary<int, bool>(this.IcoSizes);
            vm.ResizeEnabled = this.ResizeEnabled;
            vm.ResizeWidth = this.ResizeWidth;
            vm.ResizeHeight = this.ResizeHeight;
            vm.WmEnabled = this.WmEnabled;
            vm.WmIsTextType = this.WmIsTextType;
            vm.WmText = this.WmText;
            // A saved font is used only if a system font with the same name exists, compared
            // ignoring case, and the installed spelling is taken, so "arial" becomes "Arial";
            // otherwise the first system font is used, and with an empty font list the result is
            // null.
            vm.WmFontFamilyName = vm.SystemFontNames.FirstOrDefault(name => name.Equals(this.WmFontFamilyName, System.StringComparison.OrdinalIgnoreCase)) ?? vm.SystemFontNames.FirstOrDefault();
            vm.WmFontSize = this.WmFontSize;
            vm.WmColor = this.WmColor;
            vm.WmImagePath = this.WmImagePath;
            vm.WmOpacity = this.WmOpacity;
            vm.WmPosition = this.WmPosition;
            vm.WmPadding = this.WmPadding;
            vm.PreserveExif = this.PreserveExif;
            vm.RemoveGps = this.RemoveGps;
            vm.RemoveAllExif = this.RemoveAllExif;
            // The three destination flags are restored one by one, so the snapshot alone decides
            // which of them ends up true.
            vm.OutputToSameFolder = this.OutputToSameFolder;
            vm.OutputToSubfolder = this.OutputToSubfolder;
            vm.OutputToCustomFolder = this.OutputToCustomFolder;
            vm.CustomOutputDirectory = this.CustomOutputDirectory;
            vm.FilenameSuffix = this.FilenameSuffix;
            vm.DebugMode = this.DebugMode;
        }
    }
}
