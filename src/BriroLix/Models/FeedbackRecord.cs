/*
 * Holds one feedback report: text fields that default to empty strings, an attachments link with
 * no default so it may be null, and the uploaded files as ASP.NET Core IFormFile objects, which
 * IGoogleSheetsService appends and reads.
 */
using Microsoft.AspNetCore.Http;

namespace BriroLix.Models
{
    public class FeedbackRecord
    {
           
        // Coluna A
         public string Attachmentslink { get; set; }   
        public string TimeStemp { get; set; } = string.Empty;
        public string Customer_ID_Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Software_version { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;

        // Files uploaded with the report (images/videos)
        public List<IFormFile> Attachments { get; set; } = new();
    }
}
