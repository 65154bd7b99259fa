using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace onvifcacmeraservices.Models
{
    /// <summary>
    /// Represents a full email request including optional attachments.
    /// </summary>
    public class EmailFormRequest
    {
        /// <summary>
        /// Required fields default to empty rather than null, so a missing value fails validation
        /// instead of causing a null reference.
        /// </summary>
        [Required]
        public string To { get; set; } = string.Empty;

        public string? Cc { get; set; }
        public string? Bcc { get; set; }

        [Required]
        public string Subject { get; set; } = string.Empty;

        [Required]
        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// Body is treated as HTML unless the caller sets this to false.
        /// </summary>
        public bool IsHtml { get; set; } = true;

        /// <summary>
        /// Optional reply-to email address.
        /// </summary>
        public string? ReplyTo { get; set; }

        /// <summary>
        /// One or more file attachments (optional).
        /// </summary>
        public IFormFile[]? Attachments { get; set; }
    }
}
