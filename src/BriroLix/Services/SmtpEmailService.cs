/*
 * Sends report emails through MailKit. Each send builds a MimeMessage, connects to a fixed SMTP
 * host and port, authenticates, sends and disconnects. It returns true with a fixed text, or false
 * with the exception message, since every exception is caught. BuildMessage merges base64
 * attachments from the request, the caller's uploaded files, and a log read from a fixed
 * ProgramData path when it exists. FindOnvifLogPath separately scans ready drives breadth-first
 * for a Milatro folder holding SPCApplication.log and caches the hit in a static field shared by
 * all instances.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.AspNetCore.StaticFiles;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using BriroLix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BriroLix.Services
{
    public class SmtpEmailService : IEmailService
    {
        // Cached result of the drive search for the Milatro\SPCApplication.log file
        private static string? _cachedOnvifLogPath = null;
        private object _configuration;

        public SmtpEmailService()
        {

        }
        /// <summary>
        /// Same flow as SendWithFilesAsync, but only the request's base64 attachments and the log
        /// file found by BuildMessage are attached.
        /// </summary>
        public async Task<(bool success, string message)> SendAsync(EmailRequest request)
        {
            try
            {
                string Host = "smtp.gmail.com";
                int Port = 587;
                string UserName = "firmware.rnd@mail.example";
                string Password = "YOUR_SMTP_APP_PASSWORD";


                bool EnableSsl = true;


                var email = BuildMessage(request, null);

                // The timeout is in milliseconds, so each SMTP operation may wait up to 15
                // seconds.
                using var smtp = new SmtpClient { Timeout = 15000 };
                SecureSocketOptions secure;


                // With EnableSsl, port 465 uses implicit TLS and any other port, here 587,
                // upgrades with STARTTLS; Auto lets MailKit choose by port.
                if (EnableSsl)
                    secure = Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
                else
                    secure = SecureSocketOptions.Auto;

                await smtp.ConnectAsync(Host, Port, secure);

                // Authentication is skipped when the user name is blank.
                if (!string.IsNullOrWhiteSpace(UserName))
                    await smtp.AuthenticateAsync(UserName, Password);

                await smtp.SendAsync(email);
                // Passing true sends QUIT before the connection is closed.
                await smtp.DisconnectAsync(true);

                return (true, "Report Submitted Successfully.");
            }
            catch (Exception ex)
            {

                // Failures while building the message, such as an unparsable address or invalid
                // base64, also land here, because BuildMessage runs inside the try.
                return (false, ex.Message);
            }
        }

        // Overload: accept files provided by the client (IFormFile list)
        public async Task<(bool success, string message)> SendWithFilesAsync(EmailRequest request, IList<IFormFile> files)
        {
            try
            {
                string Host = "smtp.gmail.com";
                int Port = 587;
                string UserName = "firmware.rnd@mail.example";
                string Password = "YOUR_SMTP_APP_PASSWORD";

                bool EnableSsl = true;

                // files may be null; BuildMessage then attaches only the request's base64
                // attachments and the log file.
                var email = BuildMessage(request, files);

                using var smtp = new SmtpClient { Timeout = 15000 };
                SecureSocketOptions secure;

                if (EnableSsl)
                    secure = Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
                else
                    secure = SecureSocketOptions.Auto;

                await smtp.ConnectAsync(Host, Port, secure);

                if (!string.IsNullOrWhiteSpace(UserName))
                    await smtp.AuthenticateAsync(UserName, Password);

                await smtp.SendAsync(email);
                await smtp.DisconnectAsync(true);

                return (true, "Report Submitted Successfully.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        private MimeMessage BuildMessage(EmailRequest request, IList<IFormFile> files)
        {
            // Copies the caller's list so adding the log file below does not change it; a null
            // list becomes empty.
            var allFiles = files != null ? new List<IFormFile>(files) : new List<IFormFile>();

            // Try to locate the ONVIF Camera Service package log and include it automatically
            var onvifLogPath = @"C:\ProgramData\onvif camera service\ONVIF Camera Services\SPCApplication.log";
            // The log is attached only if this exact path exists; read errors such as access
            // denied propagate to the sending method's catch.
            if (File.Exists(onvifLogPath))
            {
                // FileShare.ReadWrite lets the file open while another process still has it open
                // for writing.
                using (var fs = new FileStream(onvifLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The content is copied into memory because the FileStream closes at the end
                    // of this block, while the FormFile is read later in the attachments loop.
                    var ms = new MemoryStream();
                    fs.CopyTo(ms);
                    ms.Position = 0;
                    var fileName = Path.GetFileName(onvifLogPath);
                    // Headers is assigned first in the initializer because FormFile keeps
                    // ContentType and ContentDisposition in that dictionary.
                    var formFile = new FormFile(ms, 0, ms.Length, "SPCApplicationLog", fileName)
                    {
                        Headers = new HeaderDictionary(),
                        ContentType = "application/octet-stream",
                        ContentDisposition = $"form-data; name=\"SPCApplicationLog\"; filename=\"{fileName}\""
                    };

                    // ensure headers include content-disposition and content-type
                    formFile.Headers["Content-Type"] = formFile.ContentType;
                    formFile.Headers["Content-Disposition"] = formFile.ContentDisposition;

                    allFiles.Add(formFile);
                }
            }
            var fromName = "SPC Bug Report";
            var fromAddress = "firmware.rnd@mail.example";

            var email = new MimeMessage();
            email.From.Add(new MailboxAddress(fromName, fromAddress));
            // Blank recipients are skipped; MailboxAddress.Parse throws on any other malformed
            // address, which fails the whole send.
            foreach (var t in request.To ?? Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(t)) email.To.Add(MailboxAddress.Parse(t));

            if (request.Cc != null)
                foreach (var c in request.Cc.Where(s => !string.IsNullOrWhiteSpace(s)))
                    email.Cc.Add(MailboxAddress.Parse(c));

            if (request.Bcc != null)
                foreach (var b in request.Bcc.Where(s => !string.IsNullOrWhiteSpace(s)))
                    email.Bcc.Add(MailboxAddress.Parse(b));

            if (!string.IsNullOrWhiteSpace(request.ReplyTo))
                email.ReplyTo.Add(MailboxAddress.Parse(request.ReplyTo));

            email.Subject = request.Subject;

            // body
            var builder = new BodyBuilder
            {
                HtmlBody = request.IsHtml ? request.Body : null,
                TextBody = request.IsHtml ? null : request.Body
            };

            // anexos base64 (in case the frontend also sends base64 together)
            if (request.Attachments != null)
            {
                // Invalid base64 makes Convert.FromBase64String throw, and a malformed content
                // type makes ContentType.Parse throw; either aborts the message.
                foreach (var a in request.Attachments)
                {
                    var bytes = Convert.FromBase64String(a.Base64);
                    var ct = string.IsNullOrWhiteSpace(a.ContentType) ? "application/octet-stream" : a.ContentType;
                    builder.Attachments.Add(a.FileName, bytes, ContentType.Parse(ct));
                }
            }

            // Files uploaded via IFormFile (gallery + ONVIF service log)
            var provider = new FileExtensionContentTypeProvider();
            foreach (var file in allFiles)
            {
                // Null entries and zero-length files are dropped without error.
                if (file != null && file.Length > 0)
                {
                    using (var stream = file.OpenReadStream())
                    {
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            var bytes = ms.ToArray();

                            // Prefer the uploaded file's ContentType. Some runtime/environments
                            // cause `Microsoft.Net.Http.Headers.MediaTypeHeaderValue.ContentType`
                            // to throw an ArgumentOutOfRangeException if the value is malformed.
                            // Guard the access and fall back to the extension-based provider.
                            string ct;
                            try
                            {
                                ct = file.ContentType;
                            }
                            catch
                            {
                                ct = null;
                            }

                            // Falls back to the file extension, so photo.jpg gives image/jpeg,
                            // while an unknown or missing extension gives
                            // application/octet-stream.
                            if (string.IsNullOrWhiteSpace(ct))
                            {
                                if (!provider.TryGetContentType(file.FileName ?? string.Empty, out ct))
                                    ct = "application/octet-stream";
                            }

                            // Files without a name are attached as attachment.bin.
                            var safeName = string.IsNullOrWhiteSpace(file.FileName) ? "attachment.bin" : file.FileName;
                            builder.Attachments.Add(safeName, bytes, ContentType.Parse(ct));
                        }
                    }
                }
            }


            // ToMessageBody produces multipart/mixed when attachments exist; with none, the
            // message body is just the HTML or text part.
            email.Body = builder.ToMessageBody();
            return email;
        }

        // Smart search: iterate drives and look for directory "Milatro" then the file inside.
        // Cache result to avoid repeated expensive scans.
        private string? FindOnvifLogPath()
        {
            string folderName = "Milatro";
            string fileName = "SPCApplication.log";

            // The cached path is reused only while the file still exists; otherwise the full scan
            // runs again.
            if (!string.IsNullOrEmpty(_cachedOnvifLogPath) && File.Exists(_cachedOnvifLogPath))
                return _cachedOnvifLogPath;

            // Drives are tried in the order GetDrives returns them, and the first hit on any drive
            // wins.
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                // Drives that are not ready, such as an empty optical drive, are skipped because
                // reading them throws.
                if (!drive.IsReady) continue;
                var root = drive.RootDirectory.FullName;

                // Quick check first: root\Milatro\SPCApplication.log
                try
                {
                    // For drive C: this checks C:\Milatro\SPCApplication.log before any directory
                    // walk.
                    var quick = Path.Combine(root, folderName, fileName);
                    if (File.Exists(quick))
                    {
                        _cachedOnvifLogPath = quick;
                        return _cachedOnvifLogPath;
                    }
                }
                catch { }

                // Breadth-first search for a folder named 'Milatro' (case-insensitive)
                var queue = new Queue<string>();
                // Breadth-first order finds the shallowest matching folder on the drive; the walk
                // can visit every accessible directory, so it is slow on large disks.
                queue.Enqueue(root);

                while (queue.Count > 0)
                {
                    var dir = queue.Dequeue();
                    // skip reparse points (symlinks/junctions) to avoid cycles
                    try
                    {
                        var attrs = File.GetAttributes(dir);
                        // Skipping junctions and symbolic links keeps the walk from looping back
                        // into a parent folder.
                        if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { }

                    IEnumerable<string> subdirs;
                    try
                    {
                        subdirs = Directory.EnumerateDirectories(dir);
                    }
                    catch
                    {
                        // Directories that cannot be listed, for example because access is denied,
                        // are skipped together with their subtree.
                        continue;
                    }

                    foreach (var sd in subdirs)
                    {
                        string name;
                        try
                        {
                            // TrimEnd removes a trailing separator so GetFileName returns the last
                            // folder name instead of an empty string.
                            name = Path.GetFileName(sd.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        }
                        catch { continue; }

                        // The match ignores case; a Milatro folder without the log is still
                        // queued, so nested Milatro folders are searched too.
                        if (name.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                        {
                            var candidate = Path.Combine(sd, fileName);
                            if (File.Exists(candidate))
                            {
                                _cachedOnvifLogPath = candidate;
                                return _cachedOnvifLogPath;
                            }
                        }

                        queue.Enqueue(sd);
                    }
                }
            }

            // Null means no drive held the file; the static cache is left as it was.
            return null;
        }
    }
}
