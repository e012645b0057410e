/*
 * Wraps one CloudFile for a grid row, turning its fields into display text, and holds the row's
 * download state, progress and downloaded path, which the view model's cloud download sets.
 * Folders show "-" for size, state and progress.
 */
using System.Globalization;
using System.IO;
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using ElsaNex.Services;

namespace ElsaNex.ViewModels
{
    /// <summary>
    /// One row of the cloud tab. A completed row's state reads "打开", since clicking it opens the
    /// downloaded file.
    /// </summary>
    public sealed class CloudFileViewModel
    {
        private readonly CloudFile _file;

        public CloudFileViewModel(CloudFile file, int index)
        {
            _file = file;
            Index = index;
        }

        public string FileId
        {
            get { return _file.FileId.ToString(CultureInfo.InvariantCulture); }
        }

        public string Name
        {
            get { return _file.Filename; }
        }

        public bool IsFolder
        {
            get { return _file.IsFolder; }
        }

        public int Index { get; set; }

        public string TypeText
        {
            get
            {
                if (IsFolder) return "文件夹";
                // "setup.exe" shows as "EXE"; a name without an extension shows the generic file
                // label.
                string extension = Path.GetExtension(Name ?? string.Empty).TrimStart('.');
                return extension.Length > 0 ? extension.ToUpperInvariant() : "文件";
            }
        }

        public string SizeText
        {
            get { return IsFolder ? "-" : Format.Bytes(_file.Size); }
        }

        public string ModifiedText
        {
            // ToLocalTime treats a value of Unspecified kind as UTC before converting.
            get { return _file.UpdateAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
        }

        public DownloadState State { get; set; }

        public string StateText
        {
            get
            {
                if (IsFolder) return "-";
                return State == DownloadState.Completed ? "打开" : DownloadItemViewModel.Describe(State);
            }
        }

        public double Progress { get; set; }

        public string ProgressText
        {
            // Rounded to whole percent, e.g. 42.6 shows as "43%".
            get { return IsFolder ? "-" : Progress.ToString("0", CultureInfo.InvariantCulture) + "%"; }
        }

        public string DownloadedFilePath { get; set; }

        /// <summary>
        /// Clears the earlier path so a row being downloaded again cannot open the older file
        /// before the new one completes.
        /// </summary>
        public void ResetForDownload()
        {
            State = DownloadState.Connecting;
            Progress = 0;
            DownloadedFilePath = null;
        }
    }
}
