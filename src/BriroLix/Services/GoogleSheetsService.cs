/*
 * Records feedback as rows in a Google Sheets spreadsheet and stores any attachments in Google
 * Drive, putting their links in the row. The constructor checks the options, builds one
 * service-account credential shared by the Sheets and Drive clients, and computes the quoted range
 * used by append, read and count. AppendAsync adds a local log file to the attachments when it
 * exists, uploads everything through UploadAttachmentsAsync, escapes each cell with AsCellText and
 * appends one row. ReadAsync and CountAsync fetch the whole range on every call and treat the
 * first row as the header that SeedHeadersAsync writes.
 */
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MailKit.Net.Smtp;
using Microsoft.AspNetCore.Http;
using BriroLix.Models;
using BriroLix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using ContentType = System.Net.Mime.ContentType;
using Google.Apis.Upload;
using UploadStatus = Google.Apis.Upload.UploadStatus;
using File = Google.Apis.Drive.v3.Data.File;
using System.Runtime.CompilerServices;
using Google.Apis.Requests;
using System.Runtime.Intrinsics.Arm;
using System.Windows;
using System.IO;
namespace BriroLix.Services
{
	public class GoogleSheetsService:IGoogleSheetsService
	{
        private readonly SheetsService _sheets;
        private readonly DriveService _drive;
        /// <summary>
        /// Quoted sheet name joined to the column range; with Sheet1 and A:J it is 'Sheet1'!A:J.
        /// </summary>
        private readonly string _rangeAll;
        /// <summary>
        /// Settings are fixed here rather than injected. Because MakeLinkPublic is false, uploads
        /// skip the permission step, and because SharedDriveId is not blank, uploads are given it
        /// as their parent.
        /// </summary>
        private readonly GoogleSheetsOptions _opts = new GoogleSheetsOptions()
        {
            SpreadsheetId = "YOUR_SPREADSHEET_ID",
            SheetName = "Sheet1",
            HeaderRange = "A:J",
            UseOAuthInstalledApp = false,
            DriveParentFolderId = "",
            MakeLinkPublic = false,
            SharedDriveId = "YOUR_SHARED_DRIVE_ID",

        };
        private static string _cachedOnvifLogPath = null;
        /// <summary>
        /// Parsed by the constructor into the credential for both API clients.
        /// </summary>
        public readonly string _serviceAccountJson = @"{
        ""type"": ""service_account"",
        ""project_id"": ""YOUR_PROJECT_ID"",
        ""private_key_id"": ""YOUR_PRIVATE_KEY_ID"",
        ""private_key"": ""YOUR_PRIVATE_KEY"",
        ""client_email"": ""YOUR_SERVICE_ACCOUNT_EMAIL"",
        ""client_id"": ""YOUR_CLIENT_ID"",
        ""auth_uri"": ""https://accounts.google.com/o/oauth2/auth"",
        ""token_uri"": ""https://oauth2.googleapis.com/token"",
        ""auth_provider_x509_cert_url"": ""https://www.googleapis.com/oauth2/v1/certs"",
        ""client_x509_cert_url"": ""https://www.googleapis.com/robot/v1/metadata/x509/YOUR_SERVICE_ACCOUNT_EMAIL"",
        ""universe_domain"": ""googleapis.com""
    }";
        private readonly ILoggingService _logger;
        /// <summary>
        /// Both option checks throw InvalidOperationException before any client is built.
        /// </summary>
        public GoogleSheetsService(ILoggingService logger)
        {
            _logger = logger;
            if (string.IsNullOrWhiteSpace(_opts.SpreadsheetId)) throw new InvalidOperationException("SpreadsheetId is required.");
            if (string.IsNullOrWhiteSpace(_opts.SheetName)) throw new InvalidOperationException("SheetName is required.");

            // A single credential is scoped for Spreadsheets and Drive, because the Drive scope is
            // needed for uploads and permission changes.
            var cred = Google.Apis.Auth.OAuth2.GoogleCredential
                .FromJson(_serviceAccountJson)
                .CreateScoped(new[] { Google.Apis.Sheets.v4.SheetsService.Scope.Spreadsheets, Google.Apis.Drive.v3.DriveService.Scope.Drive });

             _sheets = new SheetsService(new BaseClientService.Initializer
            {
                HttpClientInitializer = cred,
                ApplicationName = "FeedbackApp"
            });

             _drive = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = cred,
                ApplicationName = "FeedbackApp"
            });

            _rangeAll = QuoteSheetName(_opts.SheetName) + "!" + _opts.HeaderRange;
        }
        /// <summary>
        /// Doubles embedded apostrophes and wraps the result, so Bob's becomes 'Bob''s'. Names with
        /// spaces or punctuation then still parse as one sheet reference in A1 notation.
        /// </summary>
        private static string QuoteSheetName(string name)
        {
            var escaped = name.Replace("'", "''");
            return $"'{escaped}'";
        }
        /// <summary>
        /// Changes the record it is given: it sets Software_version and Attachmentslink, and when
        /// r.Attachments is not null, the log file is added to the caller's own list. Any failure
        /// is logged and rethrown.
        /// </summary>
        public async Task AppendAsync(BriroLix.Models.FeedbackRecord r, CancellationToken ct = default)
        {
            // Declared outside the try so the finally block can close it. The FormFile below reads
            // from this stream, so it must stay open until the upload has finished.
            FileStream fileStream = null;
            try
            {
                var list = r.Attachments ?? new List<IFormFile>();
                _logger.LogError("Error SendForm()", null);
                string path = @"C:\ProgramData\onvif camera service\ONVIF Camera Services\SPCApplication.log";

                if (System.IO.File.Exists(path))
                {

                    // FileShare.ReadWrite lets the file be opened while another process still has
                    // it open for writing.
                    fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Wraps the whole file, from offset 0 to its current length, as an
                    // octet-stream form file.
                    var file = new Microsoft.AspNetCore.Http.Internal.FormFile(fileStream, 0, fileStream.Length, "SPCApplicationLog", Path.GetFileName(path))
                    {
                        Headers = new HeaderDictionary
                        {
                            ["Content-Type"] = "application/octet-stream",
                            ["Content-Disposition"] = $"form-data; name=\"SPCApplication\"; filename=\"{Path.GetFileName(path)}\""
                        },
                        ContentType = "application/octet-stream",
                        ContentDisposition = $"form-data; name=\"SPCApplication\"; filename=\"{Path.GetFileName(path)}\""
                    };
                    list.Add(file);

                }
                // With no attachments, no upload is made and Attachmentslink keeps whatever value
                // the record already had.
                if (list.Count > 0)
                {
                    var links = await UploadAttachmentsAsync(list);
                    // All links go into one cell, separated by two spaces.
                    r.Attachmentslink = string.Join("  ", links);
                }
                r.Software_version = "SPC V1.0.0";
                // These seven cells are in the same order as the MapRow indexes 0–6 and the labels
                // in SeedHeadersAsync.
                var row = new List<object>
                {
                    AsCellText(r.TimeStemp),AsCellText(r.Customer_ID_Name),AsCellText(r.Email),AsCellText(r.Version),AsCellText(r.Software_version),AsCellText(r.Description),AsCellText(r.Attachmentslink)
                };
                var body = new ValueRange { Values = new List<IList<object>> { row } };
                var req = _sheets.Spreadsheets.Values.Append(body, _opts.SpreadsheetId, _rangeAll);
                // USER_ENTERED makes Sheets parse values as if typed by a user, which is why each
                // cell goes through AsCellText first.
                req.ValueInputOption = SpreadsheetsResource.ValuesResource.AppendRequest.ValueInputOptionEnum.USERENTERED;
                await req.ExecuteAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error AppendAsync()", ex);
                throw;
            }
            finally
            {
                fileStream?.Dispose();
            }


        }
        /// <summary>
        /// If the first non-blank character is =, +, -, @ or an apostrophe, an apostrophe is put in
        /// front of the original value so Sheets keeps it as text. For example, "=SUM(A1)" becomes
        /// "'=SUM(A1)". Null, empty and all-whitespace values are returned unchanged.
        /// </summary>
        private static string AsCellText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var trimmed = value.TrimStart();
            if (trimmed.Length == 0) return value;
            var c = trimmed[0];
            return c == '=' || c == '+' || c == '-' || c == '@' || c == '\'' ? "'" + value : value;
        }
        /// <summary>
        /// Uploads the files one at a time and skips null or empty entries. The first failed upload
        /// throws, so files uploaded before it stay in Drive and no links are returned.
        /// </summary>
        private async Task<List<string>> UploadAttachmentsAsync(IEnumerable<IFormFile> files)
        {
            var links = new List<string>();

            foreach (var f in files)
            {
                if (f == null || f.Length == 0) continue;

                // A file with no name gets upload_ followed by the UTC time in yyyyMMdd_HHmmssfff
                // format.
                var driveFile = new File
                {
                    Name = string.IsNullOrWhiteSpace(f.FileName)
                    ? $"upload_{DateTime.UtcNow:yyyyMMdd_HHmmssfff}"
                    : f.FileName
                };

                if (!string.IsNullOrWhiteSpace(_opts.SharedDriveId))
                    driveFile.Parents = new List<string> { _opts.SharedDriveId };

                // The using declaration closes each file's stream at the end of its loop pass.
                using var stream = f.OpenReadStream();
                var createReq = _drive.Files.Create(driveFile, stream, f.ContentType ?? "application/octet-stream");
                // Limits the returned metadata to these fields, including webViewLink, which is
                // read below.
                createReq.Fields = "id, name, webViewLink, webContentLink, parents";
                createReq.SupportsAllDrives = true;      // Shared Drive support
                createReq.SupportsTeamDrives = true;     // back-compat (harmless)

                var progress = await createReq.UploadAsync();
                // UploadAsync reports failure through its status instead of throwing, so it is
                // turned into an exception here.
                if (progress.Status != Google.Apis.Upload.UploadStatus.Completed)
                    throw new InvalidOperationException($"Drive upload failed: {progress.Exception?.Message}");

                var created = createReq.ResponseBody;

                // Public link (và nếu drive chặn public link -> fallback)
                var link = string.Empty;
                // Grants read access to anyone, then fetches the file again so the metadata
                // reflects the new permission.
                if (_opts.MakeLinkPublic)
                {
                    var p = new Google.Apis.Drive.v3.Data.Permission
                    {
                        Type = "anyone",
                        Role = "reader",
                        // với shared drive thì cái này vẫn OK, nhưng nếu drive không cho "anyone" pattern có thể fail
                    };
                    var permReq = _drive.Permissions.Create(p, created.Id);
                    permReq.SupportsAllDrives = true;
                    permReq.SupportsTeamDrives = true;
                    permReq.SendNotificationEmail = false; // anyone thì nên false
                    await permReq.ExecuteAsync();

                    // lấy lại metadata cho chắc
                    created = await _drive.Files.Get(created.Id).ExecuteAsync();
                }

                // When Drive gives no view link, one is built from the file id.
                link = string.IsNullOrEmpty(created.WebViewLink)
                    ? $"https://drive.google.com/file/d/{created.Id}/view"
                    : created.WebViewLink;

                links.Add(link);
            }

            return links;

        }
        /// <summary>
        /// Downloads the whole range, then pages in memory. Skip(1) drops the header, so skip 0 and
        /// take 100 return data rows 1 to 100. LINQ treats a negative skip as 0, and a negative
        /// take returns an empty list.
        /// </summary>
        public async Task<IReadOnlyList<FeedbackRecord>> ReadAsync(int skip = 0, int take = 100)
        {
            var resp = await _sheets.Spreadsheets.Values.Get(_opts.SpreadsheetId, _rangeAll).ExecuteAsync();
            var values = resp.Values ?? new List<IList<object>>();
            var rows = values.Skip(1).Skip(skip).Take(take);
            var list = new List<FeedbackRecord>();
            foreach (var row in rows)
                list.Add(MapRow(row));
            return list;
        }

        /// <summary>
        /// Counts the rows returned minus the header, clamped so that an empty sheet gives 0, not
        /// -1.
        /// </summary>
        public async Task<int> CountAsync()
        {
            var resp = await _sheets.Spreadsheets.Values.Get(_opts.SpreadsheetId, _rangeAll).ExecuteAsync();
            var values = resp.Values ?? new List<IList<object>>();
            return Math.Max(0, values.Count - 1);
        }

        /// <summary>
        /// Reads cells by position to match the column order AppendAsync writes.
        /// </summary>
        private static FeedbackRecord MapRow(IList<object> row)
        {
            // Missing trailing cells and null values both become empty strings.
            string Get(int i) => i < row.Count ? Convert.ToString(row[i]) ?? string.Empty : string.Empty;
            return new FeedbackRecord
            {
                TimeStemp = Get(0),
                Customer_ID_Name = Get(1),
                Email = Get(2),
                Version = Get(3),
                Software_version = Get(4),
                Description = Get(5),
                Attachmentslink = Get(6)
            };
        }

        /// <summary>
        /// The range is only the sheet name, so the update starts at A1 and replaces whatever the
        /// first row held with these seven labels.
        /// </summary>
        public async Task SeedHeadersAsync()
        {
            var header = new List<object>
        {
            "TimeStemp", "Customer ID/Name", "Email", "Version","Software Version","Description","Attetment" 
        };
            var body = new ValueRange { Values = new List<IList<object>> { header } };
            var req = _sheets.Spreadsheets.Values.Update(body, _opts.SpreadsheetId, _opts.SheetName ?? "");
            req.ValueInputOption = SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.USERENTERED;
            await req.ExecuteAsync();
        }
        /// <summary>
        /// Parses with the current culture and labels the result UTC without converting it. Text
        /// that cannot be parsed gives the current UTC time instead.
        /// </summary>
        internal static DateTime ParseAsUtc(string s)
        {
            if (DateTime.TryParse(s, out var dt)) return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Plain settings container; the service reads only some of its properties.
    /// </summary>
    public class GoogleSheetsOptions
    {
        public string SpreadsheetId { get; set; }
        public string SheetName { get; set; }
        public string HeaderRange { get; set; }
        public bool UseOAuthInstalledApp { get; set; }
        public string DriveParentFolderId { get; set; }
        public bool MakeLinkPublic { get; set; }
        public string SharedDriveId { get; set; }

    }
}
