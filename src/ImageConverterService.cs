/*
 * Turns input images and PDF pages into the chosen output format, driven by the settings on the
 * main view model. Every path first gets pixels into a MagickImage, a PDF page by rendering it to
 * PNG, and ProcessImage then applies metadata removal, resizing and the watermark in that order.
 * File conversion next sets format and options in SetSaveOptions and writes one file per image or
 * selected PDF page. The two preview methods return PNG bytes instead: one with the processing
 * applied, one of the untouched image or first page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageMagick;
using PDFtoImage;

namespace SimpleImageConverter
{
    public class ImageConverterService
    {
        // MagickImageに対して、Exif制御・リサイズ・透かし合成を動的に一発で行う共通メソッド
        private void ProcessImage(MagickImage image, MainViewModel settings)
        {
            // The profile is read before any removal; when every profile is dropped it goes
            // unused, and without Exif data there is nothing for GPS removal to do.
            var exifProfile = image.GetExifProfile();
            
            // --- 1. EXIF・プライバシー処理 ---
            if (settings.RemoveAllExif)
            {
                // 全てのExifプロファイルを物理削除
                image.RemoveProfile("exif");
            }
            else
            {
                if (exifProfile != null)
                {
                    // 全部消す設定でない場合、必要に応じてGPSのみ削除
                    if (settings.RemoveGps)
                    {
                        // Only these three GPS tags are removed, and the edited profile has to be
                        // set back on the image for the change to be written out.
                        exifProfile.RemoveValue(ExifTag.GPSVersionID);
                        exifProfile.RemoveValue(ExifTag.GPSLatitude);
                        exifProfile.RemoveValue(ExifTag.GPSLongitude);
                        image.SetProfile(exifProfile);
                    }
                }
            }

            // --- 2. リサイズ内蔵処理 ---
            // ICOは書き出し時に選択したサイズへ縮小するのでリサイズ対象としない
            if (settings.ResizeEnabled && settings.SelectedFormat != OutputFormat.ICO &&
               (int.TryParse(settings.ResizeWidth, out int w) | int.TryParse(settings.ResizeHeight, out int h)))
            {
                // Both sides are always parsed because the condition uses the non-short-circuit |,
                // which also keeps w and h assigned; a failed or negative value becomes 0.
                // Example: width "800", height "" gives 800x0, and the 0 side is left to the
                // aspect ratio, so a 4000x3000 photo becomes 800x600. If both come out 0 nothing
                // is resized.
                uint wUint = (uint)(w > 0 ? w : 0);
                uint hUint = (uint)(h > 0 ? h : 0);

                if (wUint > 0 || hUint > 0)
                {
                    var geometry = new MagickGeometry(wUint, hUint)
                    {
                        // 縦・横比率は保持（指定サイズに比率を合わせて縮小）し、大きさを小さく超えないようにフィットさせます
                        IgnoreAspectRatio = false
                    };
                    image.Resize(geometry);
                }
            }

            // --- 3. 透かし合成 ---
            if (settings.WmEnabled)
            {
                using (var watermarkLayer = new MagickImage())
                {
                    // Text chosen but empty, or an image chosen whose file is missing, reads
                    // nothing, so the layer keeps width 0 and the check below skips compositing.
                    if (settings.WmIsTextType && !string.IsNullOrEmpty(settings.WmText))
                    {
                        // テキストを caption: として画像に描画して読み込む
                        watermarkLayer.Read($"caption:{settings.WmText}", new MagickReadSettings
                        {
                            Font = settings.WmFontFamilyName,
                            FontPointsize = settings.WmFontSize,
                            FillColor = new MagickColor("#" + settings.WmColor),
                            BackgroundColor = MagickColors.Transparent,
                            TextGravity = Gravity.Center
                        });
                    }
                    else if (!settings.WmIsTextType && File.Exists(settings.WmImagePath))
                    {
                        watermarkLayer.Read(settings.WmImagePath);
                    }

                    // Opacity is a percentage multiplied into the alpha channel, e.g. 40 gives
                    // alpha × 0.4, which is first switched on for a layer without one (a JPEG
                    // logo); the layer is then anchored at the chosen gravity and offset from it
                    // by the padding on both axes.
                    if (watermarkLayer.Width > 0)
                    {
                        // 透かしの不透明度（Alpha Evaluate）
                        watermarkLayer.Alpha(AlphaAction.Set);
                        watermarkLayer.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, settings.WmOpacity / 100.0);
                        
                        // 指定された位置に配置してCompositeOperator.Overで重ねて合成
                        image.Composite(watermarkLayer, settings.WmPosition, settings.WmPadding, settings.WmPadding, CompositeOperator.Over);
                    }
                }
            }
        }

        public async Task ConvertImageToFileAsync(string inputPath, string outputPath, MainViewModel settings)
        {
            string ext = Path.GetExtension(inputPath).ToLower();
            bool isPdf = ext == ".pdf";

            if (isPdf)
            {
                await ConvertPdfPagesAsync(inputPath, outputPath, settings);
            }
            else
            {
                // Processing must come before SetSaveOptions and the write so the file carries the
                // metadata, size and watermark changes.
                using (var image = new MagickImage(inputPath))
                {
                    ProcessImage(image, settings);
                    SetSaveOptions(image, settings);
                    await image.WriteAsync(outputPath);
                }
            }
        }

        private async Task ConvertPdfPagesAsync(string inputPath, string outputPath, MainViewModel settings)
        {
            // Counting pages moves the stream, so it is rewound before rendering; the true
            // argument keeps the stream open so it can be reused for every page.
            using var pdfStream = File.OpenRead(inputPath);
            int totalPages = Conversion.GetPageCount(pdfStream, true);
            pdfStream.Position = 0;

            var pageIndices = GetPageIndices(settings, totalPages);
            foreach (var pageIndex in pageIndices)
            {
                using var pdfPageStream = new MemoryStream();
                // Each page is rendered at 400 DPI into an in-memory PNG that Magick then loads
                // like any other image.
                Conversion.SavePng(pdfPageStream, pdfStream, pageIndex, true, options: new RenderOptions { Dpi = 400 });
                pdfPageStream.Position = 0;

                using (var image = new MagickImage(pdfPageStream))
                {
                    ProcessImage(image, settings);
                    SetSaveOptions(image, settings);

                    string finalPath = outputPath;
                    // With more than one page each file gets a 1-based page suffix, e.g.
                    // photo.webp becomes photo_p3.webp for index 2; a single page is written to
                    // outputPath unchanged.
                    if (pageIndices.Count() > 1)
                    {
                        // 複数ページ保存時はファイル名に連番を付与する
                        string dir = Path.GetDirectoryName(outputPath)!;
                        string name = Path.GetFileNameWithoutExtension(outputPath);
                        string ext = Path.GetExtension(outputPath);
                        finalPath = Path.Combine(dir, $"{name}_p{pageIndex + 1}{ext}");
                    }

                    await image.WriteAsync(finalPath);
                }
                // Rewound after every page so the next render reads the PDF from the start.
                pdfStream.Position = 0;
            }
        }

        /// <summary>
        /// Builds the processed preview: a PDF's first page at 96 DPI, or the image itself, is
        /// re-encoded as PNG, reloaded and run through ProcessImage without SetSaveOptions, so it
        /// shows watermark, resize and metadata changes but not the output format's compression.
        /// </summary>
        public async Task<byte[]> ConvertImageInMemoryAsync(string inputPath, MainViewModel settings)
        {
            // プレビュー用の画像データ取得
            using var inputStream = new MemoryStream();
            string ext = Path.GetExtension(inputPath).ToLower();
            if (ext == ".pdf")
            {
                using var fs = File.OpenRead(inputPath);
                Conversion.SavePng(inputStream, fs, 0, true, options: new PDFtoImage.RenderOptions { Dpi = 96 });
            }
            else
            {
                using var sourceImage = new MagickImage(inputPath);
                sourceImage.Write(inputStream, MagickFormat.Png);
            }

            inputStream.Position = 0;
            using var image = new MagickImage(inputStream);
            
            ProcessImage(image, settings);

            // WPFのBitmapImage変換用にPNG形式で返す
            return image.ToByteArray(MagickFormat.Png);
        }

        /// <summary>
        /// Returns the unprocessed original as PNG bytes, using the same first-page, 96 DPI rule
        /// for PDFs.
        /// </summary>
        public async Task<byte[]> GetPreviewBytesAsync(string inputPath)
        {
            using var stream = new MemoryStream();
            string ext = Path.GetExtension(inputPath).ToLower();
            
            if (ext == ".pdf")
            {
                using var fs = File.OpenRead(inputPath);
                PDFtoImage.Conversion.SavePng(stream, fs, 0, true, options: new PDFtoImage.RenderOptions { Dpi = 96 });
            }
            else
            {
                using var image = new MagickImage(inputPath);
                image.Write(stream, MagickFormat.Png);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Turns the page mode into 0-based indices; the user's page numbers are 1-based and
        /// clamped into the document. Example with 10 pages: single page 12 gives index 9, and
        /// range "3-5" gives 2, 3, 4.
        /// </summary>
        private IEnumerable<int> GetPageIndices(MainViewModel settings, int totalPages)
        {
            if (settings.SelectedPdfPageMode == PdfPageMode.All)
            {
                return Enumerable.Range(0, totalPages);
            }
            else if (settings.SelectedPdfPageMode == PdfPageMode.Single)
            {
                int page = Math.Clamp(settings.PdfSinglePage - 1, 0, totalPages - 1);
                return new[] { page };
            }
            else if (settings.SelectedPdfPageMode == PdfPageMode.Range)
            {
                // A range needs exactly one hyphen with a number on each side; "5-3", "3" or "3-"
                // all fall through to the first page.
                var parts = settings.PdfPageRange.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0], out int start) && int.TryParse(parts[1], out int end))
                {
                    int s = Math.Clamp(start - 1, 0, totalPages - 1);
                    int e = Math.Clamp(end - 1, 0, totalPages - 1);
                    if (s <= e) return Enumerable.Range(s, e - s + 1);
                }
            }
            return new[] { 0 }; // フォールバック（先頭ページ）
        }

        /// <summary>
        /// Sets the output format and its encoder options: the quality for AVIF, WebP and JPEG
        /// (AVIF and WebP share one value), and the other options as defines of the writer.
        /// </summary>
        private void SetSaveOptions(MagickImage image, MainViewModel settings)
        {
            switch (settings.SelectedFormat)
            {
                case OutputFormat.AVIF:
                    image.Format = MagickFormat.Avif;
                    image.Quality = (uint)settings.AvifWebpQuality;
                    image.Settings.SetDefine("heic:speed", settings.AvifSpeed.ToString());
                    break;
                case OutputFormat.WebP:
                    image.Format = MagickFormat.WebP;
                    image.Quality = (uint)settings.AvifWebpQuality;
                    // The lossless flag reaches the WebP encoder as a define and affects WebP
                    // output only.
                    image.Settings.SetDefine("webp:lossless", settings.AvifWebpLossless ? "true" : "false");
                    image.Settings.SetDefine("webp:method", settings.WebpMethod.ToString());
                    break;
                case OutputFormat.JPEG:
                    image.Format = MagickFormat.Jpeg;
                    image.Quality = (uint)settings.JpegQuality;
                    break;
                case OutputFormat.PNG:
                    image.Format = MagickFormat.Png;
                    image.Settings.SetDefine("png:compression-level", settings.PngCompressLevel.ToString());
                    break;
                case OutputFormat.GIF:
                    image.Format = MagickFormat.Gif;
                    break;
                case OutputFormat.ICO:
                    image.Format = MagickFormat.Ico;
                    // 選択したサイズごとに1フレームを書き出す（例: "16,32,48"）
                    image.Settings.SetDefine("icon:auto-resize", string.Join(",", settings.IcoSizes.Where(size => size.Value).Select(size => size.Key)));
                    break;
            }
        }
    }
}
