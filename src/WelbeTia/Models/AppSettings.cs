/*
 * Stores auto-refresh settings, off by default with a five-minute interval, plus a UTC last-update
 * time.
 */
using System;

namespace WelbeTia.Models
{
    public partial class AppSettings
    {
        public bool AutoRefreshEnabled { get; set; } = false;
        public int RefreshMinutes { get; set; } = 5;
        public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
    }
}
