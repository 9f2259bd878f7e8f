/*
 * Checks the conversion settings end to end, either through the view model's convert command or by
 * handing a MainViewModel to ImageConverterService directly as the settings source. Inputs are
 * solid-colour images and PDFs generated by TestFiles. The results are read back with Magick.NET
 * to check format, size, frames, EXIF tags and pixel values. xUnit builds a new instance for every
 * test, so each test gets its own temporary folder.
 */
using ImageMagick;
using Xunit;

namespace SimpleImageConverter.Tests;

public class ConversionTests
{
    private readonly string _dir = TestFiles.NewFolder();
    private readonly ImageConverterService _converter = new();

    [Fact]
    public async Task ConvertCommandWritesEachFileIntoTheSubfolder()
    {
        // Subfolder output with suffix _s. OutputToSameFolder is switched off so that only one
        // output option is on.
        var vm = new MainViewModel { SelectedFormat = OutputFormat.WebP, OutputToSameFolder = false, OutputToSubfolder = true, FilenameSuffix = "_s" };
        // A text file with a .png name passes the File.Exists check in AddFiles but cannot be
        // decoded.
        File.WriteAllText(Path.Combine(_dir, "broken.png"), "no image");
        // Four entries in this order: two images, a three-page PDF, then the broken file.
        vm.AddFiles([TestFiles.Image(_dir, "a.png", MagickColors.Red), TestFiles.Image(_dir, "b.jpg", MagickColors.Blue),
            TestFiles.Pdf(_dir, MagickColors.Red, MagickColors.Lime, MagickColors.Blue), Path.Combine(_dir, "broken.png")]);
        string? errors = null;
        vm.ErrorRaised += (_, message) => errors = message;

        await vm.ConvertCommand.ExecuteAsync(null);

        // The PDF gives one file per page, with the page number after the suffix: doc.pdf becomes
        // doc_s_p1.webp through doc_s_p3.webp.
        foreach (var name in new[] { "a_s", "b_s", "doc_s_p1", "doc_s_p2", "doc_s_p3" })
            Assert.Equal(MagickFormat.WebP, new MagickImageInfo(Path.Combine(_dir, "converted", name + ".webp")).Format);
        // One failure does not stop the batch, and statuses follow the order in which the files
        // were added.
        Assert.Equal(new[] { "完了", "完了", "完了", "エラー" }, vm.Files.Select(file => file.Status));
        // The report line starts with the file name, as ConvertAsync formats it.
        Assert.StartsWith("broken.png: ", errors);
    }

    // 単ページは文書内に収め、範囲はその各ページ、不正な範囲は先頭ページ
    [Fact]
    public async Task PdfPageSelection()
    {
        string pdf = TestFiles.Pdf(_dir, MagickColors.Red, MagickColors.Lime, MagickColors.Blue);
        // Each case writes into its own folder named after its arguments. The result lists every
        // file there, sorted, with the colour of its centre pixel.
        async Task<string> Convert(PdfPageMode mode, int page, string range)
        {
            string outDir = Directory.CreateDirectory(Path.Combine(_dir, $"{mode}{page}{range}")).FullName;
            var vm = new MainViewModel { SelectedFormat = OutputFormat.PNG, SelectedPdfPageMode = mode, PdfSinglePage = page, PdfPageRange = range };
            await _converter.ConvertImageToFileAsync(pdf, Path.Combine(outDir, "doc.png"), vm);
            return string.Join(" ", Directory.GetFiles(outDir).Order().Select(f => $"{Path.GetFileName(f)}:{TestFiles.Dominant(new MagickImage(f))}"));
        }

        // Page 5 of a three-page PDF gives the last page, blue, written under the plain name with
        // no page suffix.
        Assert.Equal("doc.png:B", await Convert(PdfPageMode.Single, 5, ""));
        // Range 2-3 gives two files, green then blue, each named with its page.
        Assert.Equal("doc_p2.png:G doc_p3.png:B", await Convert(PdfPageMode.Range, 1, "2-3"));
        // A reversed range gives page 1, red, as a single file.
        Assert.Equal("doc.png:R", await Convert(PdfPageMode.Range, 1, "3-1"));
    }

    [Fact]
    public async Task ResizeByWidthKeepsTheAspectRatioButLeavesIcoAlone()
    {
        string input = TestFiles.Image(_dir, "a.png", MagickColors.Red, 400, 300);
        var vm = new MainViewModel { ResizeEnabled = true, ResizeWidth = "200", SelectedFormat = OutputFormat.PNG };
        using (var resized = new MagickImage(await _converter.ConvertImageInMemoryAsync(input, vm)))
            Assert.Equal((200u, 150u), (resized.Width, resized.Height));

        // With the same settings, ICO output keeps the original 400x300.
        vm.SelectedFormat = OutputFormat.ICO;
        using (var ico = new MagickImage(await _converter.ConvertImageInMemoryAsync(input, vm)))
            Assert.Equal((400u, 300u), (ico.Width, ico.Height));
    }

    [Fact]
    public async Task RemovingGpsKeepsOtherTagsAndRemovingAllDropsExif()
    {
        string input = Path.Combine(_dir, "photo.jpg"), output = Path.Combine(_dir, "out.jpg");
        using (var photo = new MagickImage(MagickColors.Gray, 64, 64))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "TestCam");
            // Puts a GPS tag beside a non-GPS tag, so the two removal options can be told apart.
            exif.SetValue(ExifTag.GPSLatitude, [new Rational(35, 1), new Rational(0, 1), new Rational(0, 1)]);
            photo.SetProfile(exif);
            photo.Write(input);
        }
        var vm = new MainViewModel { SelectedFormat = OutputFormat.JPEG, PreserveExif = false, RemoveGps = true };

        await _converter.ConvertImageToFileAsync(input, output, vm);
        using (var gpsRemoved = new MagickImage(output))
        {
            Assert.Equal("TestCam", gpsRemoved.GetExifProfile()!.GetValue(ExifTag.Make)!.Value);
            Assert.Null(gpsRemoved.GetExifProfile()!.GetValue(ExifTag.GPSLatitude));
        }

        // Turning on RemoveAllExif with the same settings leaves no EXIF profile at all.
        vm.RemoveAllExif = true;
        await _converter.ConvertImageToFileAsync(input, output, vm);
        using (var allRemoved = new MagickImage(output))
            Assert.Null(allRemoved.GetExifProfile());
    }

    [Fact]
    public async Task IcoHasOneFramePerChosenSize()
    {
        // Only the sizes marked true, 16 and 32, become frames; 48 is off.
        var vm = new MainViewModel { SelectedFormat = OutputFormat.ICO, IcoSizes = new() { [16] = true, [32] = true, [48] = false } };
        string output = Path.Combine(_dir, "a.ico");
        await _converter.ConvertImageToFileAsync(TestFiles.Image(_dir, "a.png", MagickColors.Red, 600, 400), output, vm);
        using var frames = new MagickImageCollection(output);
        // Sorted, so the order of frames in the file does not matter.
        Assert.Equal(new uint[] { 16, 32 }, frames.Select(frame => frame.Width).Order());
    }

    [Fact]
    public async Task EncoderOptionsChangeTheWrittenFile()
    {
        string input = Path.Combine(_dir, "plasma.png");
        // The plasma pattern gives a varied image, on which different encoder options are expected
        // to give different bytes.
        using (var plasma = new MagickImage("plasma:", new MagickReadSettings { Width = 200, Height = 150 }))
            plasma.Write(input);
        async Task<byte[]> Write(MainViewModel vm)
        {
            // Each format writes to one file, and its bytes are read before the next call
            // overwrites it.
            string output = Path.Combine(_dir, "out." + vm.SelectedFormat);
            await _converter.ConvertImageToFileAsync(input, output, vm);
            return File.ReadAllBytes(output);
        }

        // Each pair differs in only one option: WebP method, PNG compression level or AVIF speed.
        Assert.NotEqual(await Write(new() { SelectedFormat = OutputFormat.WebP, WebpMethod = 0 }), await Write(new() { SelectedFormat = OutputFormat.WebP, WebpMethod = 6 }));
        Assert.NotEqual(await Write(new() { SelectedFormat = OutputFormat.PNG, PngCompressLevel = 0 }), await Write(new() { SelectedFormat = OutputFormat.PNG, PngCompressLevel = 9 }));
        Assert.NotEqual(await Write(new() { SelectedFormat = OutputFormat.AVIF, AvifSpeed = 6 }), await Write(new() { SelectedFormat = OutputFormat.AVIF, AvifSpeed = 9 }));
    }

    // 黒い 300x200 の画像に透かしを入れた結果
    private async Task<MagickImage> Watermarked(MainViewModel vm)
    {
        // The caller's initializer sets the rest of the watermark on top of the defaults.
        vm.WmEnabled = true;
        return new MagickImage(await _converter.ConvertImageInMemoryAsync(TestFiles.Image(_dir, "black.png", MagickColors.Black), vm));
    }

    [Fact]
    public async Task TextWatermarkSitsInsideThePadding()
    {
        using var result = await Watermarked(new() { WmText = "WM", WmFontSize = 40, WmColor = "FFFFFF", WmOpacity = 100, WmPosition = Gravity.Southeast, WmPadding = 20 });
        // The right 20 pixels (x 280 to 299) must stay black.
        Assert.Equal(0, TestFiles.MaxFirstChannel(result, 280, 0, 20, 200));
        // The bottom 20 rows (y 180 to 199) must stay black.
        Assert.Equal(0, TestFiles.MaxFirstChannel(result, 0, 180, 300, 20));
        // The 40x40 square just inside that corner's padding must contain some of the white text.
        Assert.True(TestFiles.MaxFirstChannel(result, 240, 140, 40, 40) > 0);
    }

    [Fact]
    public async Task OpaqueImageWatermarkMixesAtItsOpacity()
    {
        string logo = TestFiles.Image(_dir, "logo.jpg", MagickColors.White, 50, 50);
        using var result = await Watermarked(new() { WmIsTextType = false, WmImagePath = logo, WmOpacity = 40, WmPosition = Gravity.Center });
        // Pixel (150, 100) is the centre of the 300x200 image and lies under the centred 50x50
        // white logo. The range allows for rounding around the expected blend.
        Assert.InRange(TestFiles.MaxFirstChannel(result, 150, 100, 1, 1), 90, 115); // 255 × 0.4 ≈ 102
    }

    [Fact]
    public async Task EmptyWatermarkTextLeavesTheImageAsItWas()
    {
        using var result = await Watermarked(new() { WmIsTextType = true, WmText = "" });
        // A maximum of 0 over the whole image means nothing was drawn.
        Assert.Equal(0, TestFiles.MaxFirstChannel(result, 0, 0, 300, 200));
    }
}
