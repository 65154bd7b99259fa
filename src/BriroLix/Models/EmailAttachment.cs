/*
 * Holds one attachment as a stream, with its content type defaulting to octet-stream.
 */
using System.IO;

namespace BriroLix.Models;

public class EmailAttachment
{
    public string FileName { get; set; } = null!;
    public Stream Content { get; set; } = null!;
    public string ContentType { get; set; } = "application/octet-stream";
}
