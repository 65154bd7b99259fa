/*
 * Carries one outgoing email: DataAnnotations require at least one To address, a subject of at
 * most 200 characters and a body, and IsHtml defaults to true so the body is sent as HTML.
 */
using System.ComponentModel.DataAnnotations;

namespace BriroLix.Models;

public class EmailRequest
{
    [Required, MinLength(1)] public List<string> To { get; set; } = new();
    public List<string>? Cc { get; set; }
    public List<string>? Bcc { get; set; }
    public string? ReplyTo { get; set; }
    [Required, MaxLength(200)] public string Subject { get; set; } = string.Empty;
    [Required] public string Body { get; set; } = string.Empty;
    public bool IsHtml { get; set; } = true;
    public List<AttachmentFile>? Attachments { get; set; }
}
