/*
 * Holds the state of a download panel and turns raw byte counts and a transfer speed into text for
 * WPF data binding. Each setter raises PropertyChanged only when the value really changes, and it
 * also raises it for every derived display property that reads that value, so bound text refreshes
 * even though those properties have no setters. Two sources of progress sit side by side: the
 * aggregate totals drive the byte text and the ETA, while FileSize and BytesRemaining drive the
 * percentage and act as the fallback for the byte text. Both detail strings stay empty unless
 * TransferDetailsVisibility is Visible.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace DorlaNix
{
    #region ViewModel for Content Panel
    public class ContentViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string? fileName;
        private long fileSize;
        private long bytesRemaining;
        private long totalBytesToDownload;
        private long totalBytesDownloaded;
        private double downloadSpeedBytesPerSecond;
        private string? serverStatus;
        private int onlineCount;
        /// <summary>
        /// Starts collapsed, so BytesRemainingDisplay and EtaDisplay return empty text until a
        /// caller sets this to Visible.
        /// </summary>
        private Visibility transferDetailsVisibility = Visibility.Collapsed;
        private string? downloadStatus;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string FileName
        {
            get => fileName ?? string.Empty;
            // FileNameDisplay is computed from FileName, so it is notified here as well.
            set { if (fileName != value) { fileName = value; OnPropertyChanged("FileName"); OnPropertyChanged("FileNameDisplay"); } }
        }

        public string DownloadStatus
        {
            get => downloadStatus ?? "Idle";
            set { if (downloadStatus != value) { downloadStatus = value; OnPropertyChanged("DownloadStatus"); } }
        }
        public string ServerStatus
        {
            get => serverStatus ?? string.Empty;
            set { if (serverStatus != value) { serverStatus = value; OnPropertyChanged("ServerStatus"); } }
        }

        public int OnlineCount
        {
            get => onlineCount;
            set { if (onlineCount != value) { onlineCount = value; OnPropertyChanged("OnlineCount"); } }
        }

        public long FileSize
        {
            get => fileSize;
            // ProgressPercentage and BytesRemainingDisplay both read FileSize, so bindings to them
            // are told to re-read.
            set { if (fileSize != value) { fileSize = value; OnPropertyChanged("FileSize"); OnPropertyChanged("ProgressPercentage"); OnPropertyChanged("BytesRemainingDisplay"); } }
        }
        public long BytesRemaining
        {
            get => bytesRemaining;
            set { if (bytesRemaining != value) { bytesRemaining = value; OnPropertyChanged("BytesRemaining"); OnPropertyChanged("ProgressPercentage"); OnPropertyChanged("BytesRemainingDisplay"); } }
        }
        public long TotalBytesToDownload
        {
            get => totalBytesToDownload;
            // EtaDisplay depends on this total too, because remaining bytes are computed from it.
            set { if (totalBytesToDownload != value) { totalBytesToDownload = value; OnPropertyChanged("TotalBytesToDownload"); OnPropertyChanged("BytesRemainingDisplay"); OnPropertyChanged("EtaDisplay"); } }
        }
        public long TotalBytesDownloaded
        {
            get => totalBytesDownloaded;
            set { if (totalBytesDownloaded != value) { totalBytesDownloaded = value; OnPropertyChanged("TotalBytesDownloaded"); OnPropertyChanged("BytesRemainingDisplay"); OnPropertyChanged("EtaDisplay"); } }
        }
        public double DownloadSpeedBytesPerSecond
        {
            get => downloadSpeedBytesPerSecond;
            // Uses a 0.01 B/s tolerance instead of exact equality, so a change from 2048.000 to
            // 2048.005 stores nothing and raises no events.
            set { if (Math.Abs(downloadSpeedBytesPerSecond - value) > 0.01) { downloadSpeedBytesPerSecond = value; OnPropertyChanged("DownloadSpeedBytesPerSecond"); OnPropertyChanged("EtaDisplay"); } }
        }
        public Visibility TransferDetailsVisibility
        {
            get => transferDetailsVisibility;
            // Visibility gates both detail strings, so they must be re-read whenever it flips.
            set { if (transferDetailsVisibility != value) { transferDetailsVisibility = value; OnPropertyChanged("TransferDetailsVisibility"); OnPropertyChanged("BytesRemainingDisplay"); OnPropertyChanged("EtaDisplay"); } }
        }
        public double ProgressPercentage
        {
            get
            {
                // Prevents a division by zero and reports 0 while the file size is still unknown.
                if (FileSize <= 0)
                {
                    return 0;
                }

                // Zero or negative remaining counts as complete. Otherwise FileSize 2000 with
                // BytesRemaining 500 gives 100 * 1500 / 2000 = 75.
                if (BytesRemaining <= 0)
                {
                    return 100;
                }

                return 100.0 * (FileSize - BytesRemaining) / FileSize;
            }
        }

        public string FileNameDisplay => string.IsNullOrWhiteSpace(FileName) ? "Waiting for launcher activity..." : FileName;

        public string BytesRemainingDisplay
        {
            get
            {
                if (TransferDetailsVisibility != Visibility.Visible)
                {
                    return string.Empty;
                }

                // Aggregate totals win whenever a positive total is set. Remaining is clamped to 0
                // so that overshoot never prints a negative size.
                if (TotalBytesToDownload > 0)
                {
                    var remaining = TotalBytesToDownload - TotalBytesDownloaded;
                    if (remaining < 0)
                    {
                        remaining = 0;
                    }

                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} of {1} downloaded • {2} remaining",
                        FormatBytes(TotalBytesDownloaded),
                        FormatBytes(TotalBytesToDownload),
                        FormatBytes(remaining));
                }

                // Fallback to the per-file counters when no aggregate total is known.
                if (FileSize <= 0)
                {
                    return string.Empty;
                }

                var downloaded = FileSize - BytesRemaining;
                if (downloaded < 0)
                {
                    downloaded = 0;
                }

                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} of {1} downloaded • {2} remaining",
                    FormatBytes(downloaded),
                    FormatBytes(FileSize),
                    FormatBytes(BytesRemaining < 0 ? 0 : BytesRemaining));
            }
        }

        public string EtaDisplay
        {
            get
            {
                if (TransferDetailsVisibility != Visibility.Visible)
                {
                    return string.Empty;
                }

                // Without a known total there is no remaining amount to divide, so this shows a
                // placeholder.
                if (TotalBytesToDownload <= 0)
                {
                    return "ETA: Calculating...";
                }

                var remainingBytes = TotalBytesToDownload - TotalBytesDownloaded;
                // Nothing left to fetch, so no ETA is shown.
                if (remainingBytes <= 0)
                {
                    return string.Empty;
                }

                // Speeds of 1024 B/s or less are treated as unsettled, which avoids huge and jumpy
                // estimates.
                if (DownloadSpeedBytesPerSecond <= 1024) // roughly 1 KiB/s
                {
                    return "ETA: Calculating...";
                }

                // For example, 5,000,000 bytes remaining at 50,000 B/s gives 100 seconds, which
                // FormatDuration shows as "1m 40s".
                var seconds = remainingBytes / DownloadSpeedBytesPerSecond;
                // Screens out non-finite or negative values before TimeSpan.FromSeconds, which
                // rejects NaN.
                if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                {
                    return "ETA: Calculating...";
                }

                var span = TimeSpan.FromSeconds(seconds);
                return "ETA: " + FormatDuration(span);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or TB is reached, and treats negatives as
        /// 0. For example, 500 gives "500 B" and 1536 gives "1.5 KB"; units above bytes show up to
        /// two decimals.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes < 0 ? 0 : bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return string.Format(CultureInfo.InvariantCulture, order == 0 ? "{0:0} {1}" : "{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// Picks the coarsest unit that applies. 3725 s gives "1h 2m 5s", with total hours
        /// truncated, so 30 hours still prints as "30h". Under a minute, seconds round up with a
        /// minimum of 1, so 0.2 s shows "1s".
        /// </summary>
        private static string FormatDuration(TimeSpan span)
        {
            if (span.TotalHours >= 1)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}h {1}m {2}s", (int)span.TotalHours, span.Minutes, span.Seconds);
            }
            if (span.TotalMinutes >= 1)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}m {1}s", (int)span.TotalMinutes, span.Seconds);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}s", Math.Max(1, (int)Math.Ceiling(span.TotalSeconds)));
        }

        #region Nested Classes

        /// <summary>
        /// A plain data holder with settable nullable string fields for a news entry.
        /// </summary>
        public class NewsItem
        {
            public string? Title { get; set; }
            public string? Description { get; set; }
            public string? Author { get; set; }
            public string? Date { get; set; }
            public string? CommitUrl { get; set; }
        }

        #endregion

        /// <summary>
        /// CallerMemberName supplies the caller's name when no argument is given. The setters pass
        /// names explicitly so that they can also raise events for derived properties.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
    #endregion
}
