/*
 * Reads and writes one settings object and a name-keyed dictionary of presets as indented JSON
 * files beside the executable. Both loads return a new default (a settings object or an empty
 * dictionary) when the file is absent or when reading or parsing throws, because the catch blocks
 * swallow every exception. Both saves serialize the whole value, overwrite the file and let write
 * errors reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace SimpleImageConverter;
// 出力フォーマットの選択肢
public enum OutputFormat { AVIF, WebP, JPEG, PNG, GIF,ICO }
public enum PdfPageMode
{
    All,    // 全ページ変換
    Single, // 単ページ
    Range   // 範囲指定
}
public class SettingsService
{
    private readonly string _settingsFilePath;
    private readonly string _presetsFilePath;
    private readonly JsonSerializerOptions _options;

    public SettingsService()
    {
        var baseDir = AppContext.BaseDirectory;
        _settingsFilePath = Path.Combine(baseDir, "settings.json");


        _presetsFilePath = Path.Combine(baseDir, "presets.json");

        // Used only by the two save methods; the loads deserialize with default options, which
        // read indented JSON just as well.
        _options = new JsonSerializerOptions { WriteIndented = true };

    }

    // シンプルな単体設定の読み込み
    public async Task<AppSettings> LoadSettingsAsync()
    {
        if (!File.Exists(_settingsFilePath))
            return new AppSettings();
        try
        {
            string json = await File.ReadAllTextAsync(_settingsFilePath);
            return JsonSerializer.Deserialize<AppSettings>(json)!;
        }
        catch { return new AppSettings(); }
    }

    // シンプルな単体設定の保存
    public async Task SaveSettingsAsync(AppSettings settings)
    {
        string json = JsonSerializer.Serialize(settings, _options);
        await File.WriteAllTextAsync(_settingsFilePath, json);
    }

    // プレセットリストの読み込み
    public async Task<Dictionary<string, AppSettings>> LoadPresetsAsync()
    {
        if (!File.Exists(_presetsFilePath))
            return new Dictionary<string, AppSettings>();

        try
        {
            string json = await File.ReadAllTextAsync(_presetsFilePath);
            return JsonSerializer.Deserialize<Dictionary<string, AppSettings>>(json)!;
        }
        catch { return new Dictionary<string, AppSettings>(); }
    }

    // プレセットリストの保存
    public async Task SavePresetsAsync(Dictionary<string, AppSettings> presets)
    {
        string json = JsonSerializer.Serialize(presets, _options);
        // The dictionary becomes one JSON object whose property names are the preset names,
        // replacing every preset stored before.
        await File.WriteAllTextAsync(_presetsFilePath, json);
    }
}
