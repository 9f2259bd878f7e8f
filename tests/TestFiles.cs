/*
 * Helpers that build test inputs in temporary folders and read pixel values back for assertions.
 */
using ImageMagick;

namespace SimpleImageConverter.Tests;

// テスト用の画像と PDF を一時フォルダに作る
static class TestFiles
{
    /// <summary>
    /// Each call makes a new, uniquely named folder under the system temp folder.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("sic-").FullName;

    public static string Image(string dir, string name, MagickColor color, uint width = 300, uint height = 200)
    {
        string path = Path.Combine(dir, name);
        using var image = new MagickImage(color, width, height);
        image.Write(path);
        return path;
    }

    // 1ページごとに指定した色の PDF
    public static string Pdf(string dir, params MagickColor[] pageColors)
    {
        // The file is always named doc.pdf, so a second PDF in the same folder replaces the first.
        string path = Path.Combine(dir, "doc.pdf");
        using var pages = new MagickImageCollection();
        foreach (var color in pageColors) pages.Add(new MagickImage(color, 100, 100));
        pages.Write(path, MagickFormat.Pdf);
        return path;
    }

    // 中央の画素で最も強いチャンネル（ページの色の見分けに使う）
    public static char Dominant(MagickImage image)
    {
        // Disposes the passed image when done, so callers can pass a new MagickImage inline.
        using (image)
        {
            var c = image.GetPixels().GetPixel((int)image.Width / 2, (int)image.Height / 2).ToColor()!;
            // Ties fall through: a grey pixel with equal channels gives 'B', while pure red (255,
            // 0, 0) gives 'R'.
            return c.R > c.G && c.R > c.B ? 'R' : c.G > c.B ? 'G' : 'B';
        }
    }

    // 範囲内の最初のチャンネル（赤またはグレー）の最大値
    public static int MaxFirstChannel(IMagickImage<byte> image, int x, int y, uint width, uint height)
        => image.GetPixels().GetArea(x, y, width, height)!.Where((_, i) => i % image.ChannelCount == 0).Max();
}
