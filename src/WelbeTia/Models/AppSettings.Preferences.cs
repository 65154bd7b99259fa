/*
 * Adds user preference fields to the partial AppSettings class. Every field is nullable, so an
 * unset value stays null. The database pool sizes are kept as strings, and AppSettings is the type
 * ISettingsRepository stores and loads.
 */
namespace WelbeTia.Models
{
    public partial class AppSettings
    {
        public string? LastPath { get; set; }
        public string? Theme { get; set; }
        public string? DatabaseName { get; set; }
        public string? DatabaseIp { get; set; }
        public string? DatabaseMaxPoolSize { get; set; }
        public string? DatabaseMinPoolSize { get; set; }
        public string? DatabasePassword { get; set; }
        public string? DatabaseUserId { get; set; }
        public string? DefaultCameraPath { get; set; }
        public string? DefaultCameraRtspPath { get; set; }
        public int? DefaultMonthCount { get; set; }
        public int? DefaultNightStart { get; set; }
        public int? DefaultNightEnd { get; set; }
        public int? DefaultWeekendStart { get; set; }
        public int? DefaultWeekendEnd { get; set; }
    }
}
