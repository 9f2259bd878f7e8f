/*
 * Runs the preview command on an image, a two-page PDF and a file that cannot be decoded. It
 * captures what the view model raises through PreviewReady and ErrorRaised.
 */
using ImageMagick;
using Xunit;

namespace SimpleImageConverter.Tests;

public class PreviewTests
{
    [Fact]
    public async Task PreviewShowsTheSelectedFileBeforeAndAfter()
    {
        string dir = TestFiles.NewFolder();
        File.WriteAllText(Path.Combine(dir, "broken.png"), "no image");
        var vm = new MainViewModel { WmEnabled = true, WmText = "WM", WmColor = "FFFFFF" };
        vm.AddFiles([TestFiles.Image(dir, "a.png", MagickColors.Black), TestFiles.Pdf(dir, MagickColors.Red, MagickColors.Lime), Path.Combine(dir, "broken.png")]);
        (byte[] Original, byte[] Processed, string Name) shown = default;
        vm.PreviewReady += (original, processed, name) => shown = (original, processed, name);
        string? error = null;
        vm.ErrorRaised += (title, _) => error = title;

        // The command stays disabled until a file is selected.
        Assert.False(vm.PreviewCommand.CanExecute(null));
        vm.SelectedFile = vm.Files[0];
        await vm.PreviewCommand.ExecuteAsync(null);
        using (var original = new MagickImage(shown.Original))
        using (var processed = new MagickImage(shown.Processed))
        {
            Assert.Equal(("a.png", MagickFormat.Png), (shown.Name, processed.Format));
            Assert.Equal((original.Width, original.Height), (processed.Width, processed.Height));
            // The size and format are as expected, but the white text watermark makes the
            // converted image differ from the black original.
            Assert.NotEqual(0, original.Compare(processed, ErrorMetric.Absolute));
        }

        vm.SelectedFile = vm.Files[1];
        await vm.PreviewCommand.ExecuteAsync(null);
        // For the red and green PDF, both images show the first page, red.
        Assert.Equal(('R', 'R'), (TestFiles.Dominant(new MagickImage(shown.Original)), TestFiles.Dominant(new MagickImage(shown.Processed))));

        vm.SelectedFile = vm.Files[2];
        await vm.PreviewCommand.ExecuteAsync(null);
        // The undecodable file raises the error event with the preview title.
        Assert.Equal("プレビューエラー", error);
    }
}
