/*
 * Declares sending an EmailRequest, with or without uploaded form files, returning a success flag
 * and message.
 */
using Microsoft.AspNetCore.Http;
using BriroLix.Models;

namespace BriroLix.Services
{
    public interface IEmailService
    {
        Task<(bool success, string message)> SendAsync(EmailRequest request);
        Task<(bool success, string message)> SendWithFilesAsync(EmailRequest request, IList<IFormFile> files);
    }
}
