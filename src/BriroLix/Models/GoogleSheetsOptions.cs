namespace BriroLix.Models
{
    /// <summary>
    /// Sheet and Drive settings. Access goes either through a service account JSON file or through
    /// the installed-app OAuth flow, which needs consent once. Empty strings mean the value is
    /// unset.
    /// </summary>
    public class GoogleSheetsOptions
    {
        // 1) Service Account (config in the server machine)
        public string ServiceAccountJsonPath { get; set; } = string.Empty;

        // 2) "Client ID (desktop)" JSON (OAuth installed app) + consent once via code
        public bool UseOAuthInstalledApp { get; set; } = false;

        // Common configurations
        public string SpreadsheetId { get; set; } = string.Empty;
        /// <summary>
        /// Default tab name, used when configuration does not set one.
        /// </summary>
        public string SheetName { get; set; } = "sheet";

        // Initial layout sows 'A' a 'J'
        public string HeaderRange { get; set; } = "A:J";

        // Option: upload images to Drive folder specific (normal My Drive)
        public string DriveParentFolderId { get; set; } = string.Empty;

        // to place in a Shared Drive, use SharedDriveId (and keep DriveParentFolderId as folder inside the Shared Drive)
        public string SharedDriveId { get; set; } = string.Empty;

        // If true, makes the uploaded file public (anyone with the link). Requires Drive permissions.
        public bool MakeLinkPublic { get; set; } = false;
    }
}
