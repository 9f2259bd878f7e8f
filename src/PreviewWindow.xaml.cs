/*
 * Shows a before/after comparison: the converted image fills the container, and the original drawn
 * on top is clipped to a rectangle whose width follows a slider, with a thin line marking the
 * boundary. The constructor decodes both byte arrays into frozen bitmaps and shows their sizes.
 * After each container resize, a deferred pass finds the original's on-screen width, makes it the
 * slider range, recentres the slider and moves the clip and line.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SimpleImageConverter;

public partial class PreviewWindow : Window
{
    private BitmapImage _originalBitmap;
    private BitmapImage _processedBitmap;

    public PreviewWindow(byte[] originalData, byte[] processedData, string fileName)
    {
        InitializeComponent();
        Title = $"比較プレビュー - {fileName}";

        // バイナリデータから BitmapImage を作成
        _originalBitmap = CreateBitmapFromBytes(originalData);
        _processedBitmap = CreateBitmapFromBytes(processedData);

        OriginalImage.Source = _originalBitmap;
        ProcessedImage.Source = _processedBitmap;

        // サイズ表示
        OriginalSizeLabel.Text = $"元画像: {originalData.Length / 1024.0:F1} KB";
        ProcessedSizeLabel.Text = $"変換後(推定): {processedData.Length / 1024.0:F1} KB";
    }

    private BitmapImage CreateBitmapFromBytes(byte[] data)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(data))
        {
            stream.Position = 0;
            bitmap.BeginInit();
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            // OnLoad decodes everything during EndInit, which the stream's disposal right
            // afterwards requires; otherwise the bitmap would later read from a closed stream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = null;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        return bitmap;
    }

    private void UpdateImageLayout()
    {        if (_originalBitmap == null) return;
        double containerRatio = ImageContainer.ActualWidth / ImageContainer.ActualHeight;
        double imageRatio = (double)_originalBitmap.PixelWidth / _originalBitmap.PixelHeight;

        double renderedWidth;
        // Uniform stretch is bound by the tighter side: an 800x400 container (ratio 2) with a
        // 1000x1000 image (ratio 1) is height-bound, giving a width of 400, while a 400x800
        // container is width-bound at 400.
        if (containerRatio > imageRatio)
        {
            renderedWidth = ImageContainer.ActualHeight * imageRatio;
        }
        else
        {
            renderedWidth = ImageContainer.ActualWidth;
        }

        // スライダーの最大値を画像幅に設定
        CompareSlider.Maximum = renderedWidth;
        CompareSlider.Value = renderedWidth / 2.0;
        // Setting Value raises ValueChanged only when the value differs, so this call still
        // updates the clip and line when the midpoint is unchanged.
        UpdateSliderPosition();
    }

    private void UpdateSliderPosition()
    {
        if (_originalBitmap == null) return;
        double containerWidth = ImageContainer.ActualWidth;
        double renderedWidth = CompareSlider.Maximum;
        // The image is centred, so the clip uses x measured from the image while the line is
        // placed from the container's left: a container of 800, a rendered width of 400 and a
        // value of 100 give an offset of 200 and a line margin of 299 after subtracting half of
        // the 2-pixel width.
        double offsetX = (containerWidth - renderedWidth) / 2.0;
        double sliderValue = CompareSlider.Value;

        ClipGeometry.Rect = new Rect(0, 0, sliderValue, OriginalImage.ActualHeight);
        SliderLine.Margin = new Thickness(offsetX + sliderValue - SliderLine.Width / 2.0, 0, 0, 0);
    }
    private void CompareSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSliderPosition();
    }

    private void ImageContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {  // ウィンドウ生成・サイズ変更時に Loaded 優先度で遅延実行して確実にレイアウトを計算させる
        Dispatcher.BeginInvoke(new Action(() => UpdateImageLayout()),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
