/*
 * Checks ContentViewModel's derived progress, byte-count and ETA strings as sizes, speed and
 * detail visibility change.
 */
using System.Windows;
using Xunit;

namespace DorlaNix.Tests
{
    public class ContentViewModelTests
    {
        [Fact]
        public void Display_rules_follow_the_transfer_state()
        {
            var item = new ContentViewModel();
            Assert.Equal(0, item.ProgressPercentage);
            item.FileSize = 200;
            item.BytesRemaining = 50;
            // 200 bytes with 50 left is 150/200, which gives 75 percent.
            Assert.Equal(75, item.ProgressPercentage);
            item.BytesRemaining = 0;
            Assert.Equal(100, item.ProgressPercentage);

            item.BytesRemaining = 50;
            // The detail strings stay empty until TransferDetailsVisibility is Visible.
            Assert.Equal(string.Empty, item.BytesRemainingDisplay);
            Assert.Equal(string.Empty, item.EtaDisplay);
            item.TransferDetailsVisibility = Visibility.Visible;
            Assert.Equal("150 B of 200 B downloaded • 50 B remaining", item.BytesRemainingDisplay);
            Assert.Equal("ETA: Calculating...", item.EtaDisplay);

            // Once the totals are set, the text uses them rather than FileSize: 1536 of 3072 bytes
            // reads 1.5 KB of 3 KB.
            item.TotalBytesToDownload = 3072;
            item.TotalBytesDownloaded = 1536;
            Assert.Equal("1.5 KB of 3 KB downloaded • 1.5 KB remaining", item.BytesRemainingDisplay);
            item.DownloadSpeedBytesPerSecond = 1024;
            Assert.Equal("ETA: Calculating...", item.EtaDisplay);

            item.TotalBytesToDownload = 10485760 + 1536;
            item.DownloadSpeedBytesPerSecond = 2097152;
            // 10485760 bytes left at 2097152 B/s is 5 seconds.
            Assert.Equal("ETA: 5s", item.EtaDisplay);
            // 10485760 / 0.2 is 52428800 B/s, so 0.2 s remaining shows as 1s.
            item.DownloadSpeedBytesPerSecond = 10485760 / 0.2;
            Assert.Equal("ETA: 1s", item.EtaDisplay);
            item.TotalBytesToDownload = 90000L * 2097152 + 1536;
            item.DownloadSpeedBytesPerSecond = 2097152;
            // 90000 seconds is displayed as 25h 0m 0s.
            Assert.Equal("ETA: 25h 0m 0s", item.EtaDisplay);

            item.TotalBytesToDownload = 1024;
            // Having downloaded more than the total shows 0 B remaining and no ETA.
            Assert.Equal("1.5 KB of 1 KB downloaded • 0 B remaining", item.BytesRemainingDisplay);
            Assert.Equal(string.Empty, item.EtaDisplay);
        }
    }
}
