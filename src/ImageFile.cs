/*
 * One row of the input list: path, file name, a size label, and an observable status that starts
 * as 待機中.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;

namespace SimpleImageConverter
{
    public partial class ImageFile : ObservableObject
    {
        public string FilePath { get; }
        public string FileName { get; }
        public string FileSize { get; }

        [ObservableProperty]
        private string _status;

        public ImageFile(string filePath, long fileSize)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
            // Below 1 MiB the size is shown in KB, e.g. 1536 bytes gives "1.5 KB"; from 1048576
            // bytes on it is shown in MB, e.g. "1.0 MB".
            FileSize = fileSize < 1024 * 1024 
                ? $"{fileSize / 1024.0:F1} KB" 
                : $"{fileSize / (1024.0 * 1024.0):F1} MB";
            _status = "待機中";
        }
    }
}
