/*
 * Checks that settings and presets survive a save followed by a fresh LoadAsync, and that a
 * missing or broken settings file gives the defaults. View models are compared as the JSON of
 * AppSettings.FromViewModel, so one assertion covers every saved value.
 */
using System.Text.Json;
using ImageMagick;
using Xunit;

namespace SimpleImageConverter.Tests;

// settings.json と presets.json を書くテストは並行させないよう、このクラスにまとめる
public class SettingsTests
{
    /// <summary>
    /// These are the files the tests delete or overwrite to set up each case, located in the test
    /// output folder.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
    private static readonly string PresetsPath = Path.Combine(AppContext.BaseDirectory, "presets.json");

    private static string Json(MainViewModel vm) => JsonSerializer.Serialize(AppSettings.FromViewModel(vm));

    [Fact]
    public async Task SavedSettingsComeBackOnTheNextStart()
    {
        var saved = new MainViewModel
        {
            SelectedFormat = OutputFormat.JPEG, JpegQuality = 55, ResizeEnabled = true, ResizeWidth = "640",
            WmEnabled = true, WmText = "テスト", WmPosition = Gravity.North, PreserveExif = false, RemoveGps = true,
            OutputToSameFolder = false, OutputToCustomFolder = true, CustomOutputDirectory = "/tmp/out", FilenameSuffix = "_s", DebugMode = true
        };
        // A non-default icon size entry, so the size map is part of the round trip.
        saved.IcoSizes[256] = false;
        string font = saved.SystemFontNames.Last();
        // The font name is saved in upper case, and the test expects it back in the casing of the
        // installed font list.
        saved.WmFontFamilyName = font.ToUpperInvariant();
        await saved.SaveSettingsAsync();

        var restored = new MainViewModel();
        await restored.LoadAsync();

        Assert.Equal(font, restored.WmFontFamilyName);
        // Restores the original casing so the full comparison is not thrown off by it.
        saved.WmFontFamilyName = font;
        Assert.Equal(Json(saved), Json(restored));
    }

    [Fact]
    public async Task MissingOrBrokenSettingsGiveWorkingDefaults()
    {
        // null leaves no settings file at all; the other value writes one that is not valid JSON.
        foreach (var content in new[] { null, "{ broken" })
        {
            File.Delete(SettingsPath);
            if (content != null) File.WriteAllText(SettingsPath, content);
            // A non-default JPEG quality, so the test can see that loading replaces it.
            var vm = new MainViewModel { JpegQuality = 1 };
            await vm.LoadAsync();

            // Loading falls back to exactly the values of a fresh instance.
            Assert.Equal(Json(new MainViewModel()), Json(vm));
            Assert.True(vm.AvifWebpQuality > 0 && vm.JpegQuality > 0 && vm.WmFontSize > 0 && vm.WmOpacity > 0);
            // Exactly one of the three output options is on.
            Assert.Single(new[] { vm.OutputToSameFolder, vm.OutputToSubfolder, vm.OutputToCustomFolder }, on => on);
            Assert.Contains(true, vm.IcoSizes.Values);
        }
    }

    [Fact]
    public async Task PresetKeepsItsValuesAndIsListedAfterRestart()
    {
        // Starts with no presets file, so only this test's presets are listed.
        File.Delete(PresetsPath);
        var vm = new MainViewModel();
        await vm.LoadAsync();
        vm.JpegQuality = 50;
        await vm.SavePresetAsync("A");
        string presetA = Json(vm);

        vm.JpegQuality = 90;
        vm.SelectedFormat = OutputFormat.PNG;
        vm.IcoSizes[16] = false;
        await vm.SavePresetAsync("B");
        // The empty name is ignored and adds nothing to the list.
        await vm.SavePresetAsync("");
        // Choosing A brings back its quality of 50, its format and its icon sizes, undoing the
        // changes made after it was saved.
        vm.SelectedPresetName = "A";
        Assert.Equal(presetA, Json(vm));

        var next = new MainViewModel();
        await next.LoadAsync();
        Assert.Equal(new[] { "A", "B" }, next.PresetNames);
    }
}
