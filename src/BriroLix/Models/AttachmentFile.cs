namespace BriroLix.Models;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Inline base64 attachment. BuildMessage decodes Base64 and uses octet-stream when ContentType is
/// blank.
/// </summary>
public class AttachmentFile
{
    [Required] public string FileName { get; set; } = null!;
    // Base64 sem cabeçalho data: (apenas o conteúdo)
    [Required] public string Base64 { get; set; } = null!;
    // Opcional: content-type explícito (ex.: application/pdf)
    [Required] public string ContentType { get; set; } = "application/octet-stream";
}
