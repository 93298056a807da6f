/*
 * Holds an immutable snapshot of a download's byte counts and turns it into the status text shown
 * for it. The constructor validates the counts and derives average speed from elapsed seconds.
 * Description formats sizes in decimal megabytes and picks either a verifying message or a
 * waiting, MB/s or KB/s rate line.
 */
using System;
using System.Globalization;

namespace CyleLia
{
    // Progress snapshot of one download.
    internal sealed class DownloadProgress
    {
        public readonly long Received, Total;
        public readonly double BytesPerSecond;
        public readonly bool Verifying;
        /// <summary>
        /// Total is always positive after construction, so this never divides by zero; integer
        /// division truncates, e.g. 999 of 1000 gives 99.
        /// </summary>
        public int Percent { get { return (int)(Received * 100 / Total); } }

        public DownloadProgress(long received, long total, double seconds, bool verifying = false)
        {
            // received equal to total is allowed, but a zero or negative total is rejected.
            if (total <= 0 || received < 0 || received > total)
            {
                throw new ArgumentOutOfRangeException("received");
            }
            Received = received;
            Total = total;
            // E.g. 5,000,000 bytes over 2 seconds gives 2,500,000; zero or negative seconds yields
            // 0.
            BytesPerSecond = seconds > 0 ? received / seconds : 0;
            Verifying = verifying;
        }

        // Speed is the average over this one attempt.
        public string Description(string version)
        {
            string bytes = string.Format(CultureInfo.CurrentCulture,
                "{0:0.00} MB / {1:0.00} MB",
                Received / 1000000.0, Total / 1000000.0);
            if (Verifying)
            {
                return "Verifying downloaded update…\n" + bytes;
            }
            // 2,500,000 B/s shows "2.50 MB/s average", while 500,000 B/s shows "500.0 KB/s
            // average".
            string rate = Received == 0 ?
                "Waiting for download…" :
                BytesPerSecond >= 1000000 ?
                string.Format(CultureInfo.CurrentCulture, "{0:0.00} MB/s average",
                    BytesPerSecond / 1000000.0) :
                string.Format(CultureInfo.CurrentCulture, "{0:0.0} KB/s average",
                    BytesPerSecond / 1000.0);
            return "Downloading Veldador " + version + "\n" + bytes + "\n" + rate;
        }
    }
}
