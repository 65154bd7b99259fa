// Stand-in for the Google.Apis.Sheets.v4 client package, which is not served here. It holds only
// the members that GoogleSheetsService and MainWindow use, built on the served Google.Apis
// package, so a call sends the real Sheets REST request:
// values append, get and update on spreadsheets/{spreadsheetId}/values/{range}.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Sheets.v4
{
    public class SheetsService : BaseClientService
    {
        public SheetsService(Initializer initializer) : base(initializer)
        {
            Spreadsheets = new SpreadsheetsResource(this);
        }

        public override string Name => "sheets";
        public override string BaseUri => BaseUriOverride ?? "https://sheets.googleapis.com/";
        public override string BasePath => "";
        public override string BatchUri => BaseUri + "batch";
        public override string BatchPath => "batch";
        public override IList<string> Features => new string[0];

        public virtual SpreadsheetsResource Spreadsheets { get; }

        /// <summary>
        /// Only the Spreadsheets scope is here; the library's Scope class also has Drive,
        /// DriveFile, DriveReadonly and SpreadsheetsReadonly.
        /// </summary>
        public static class Scope
        {
            public const string Spreadsheets = "https://www.googleapis.com/auth/spreadsheets";
        }
    }

    public abstract class SheetsBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected SheetsBaseServiceRequest(IClientService service) : base(service) { }
    }

    public class SpreadsheetsResource
    {
        public SpreadsheetsResource(IClientService service)
        {
            Values = new ValuesResource(service);
        }

        /// <summary>
        /// Values is the only member here, unlike the library's SpreadsheetsResource, which also
        /// has Get, Create and BatchUpdate.
        /// </summary>
        public virtual ValuesResource Values { get; }

        public class ValuesResource
        {
            private readonly IClientService _service;

            public ValuesResource(IClientService service) => _service = service;

            public virtual AppendRequest Append(Data.ValueRange body, string spreadsheetId, string range)
                => new AppendRequest(_service, body, spreadsheetId, range);

            public virtual GetRequest Get(string spreadsheetId, string range)
                => new GetRequest(_service, spreadsheetId, range);

            public virtual UpdateRequest Update(Data.ValueRange body, string spreadsheetId, string range)
                => new UpdateRequest(_service, body, spreadsheetId, range);

            /// <summary>Request path shared by the three calls.</summary>
            public abstract class ValuesRequest<TResponse> : SheetsBaseServiceRequest<TResponse>
            {
                private readonly Data.ValueRange? _body;

                protected ValuesRequest(IClientService service, Data.ValueRange? body, string spreadsheetId, string range)
                    : base(service)
                {
                    _body = body;
                    SpreadsheetId = spreadsheetId;
                    Range = range;
                    InitParameters();
                }

                [RequestParameter("spreadsheetId", RequestParameterType.Path)]
                public virtual string SpreadsheetId { get; private set; }

                [RequestParameter("range", RequestParameterType.Path)]
                public virtual string Range { get; private set; }

                public override string RestPath => "v4/spreadsheets/{spreadsheetId}/values/{range}";

                protected override object? GetBody() => _body;

                protected override void InitParameters()
                {
                    base.InitParameters();
                    RequestParameters.Add("spreadsheetId", new Parameter { Name = "spreadsheetId", IsRequired = true, ParameterType = "path" });
                    RequestParameters.Add("range", new Parameter { Name = "range", IsRequired = true, ParameterType = "path" });
                }
            }

            /// <summary>A request that writes cells, with how the sheet reads the input.</summary>
            public abstract class ValuesWriteRequest : ValuesRequest<Data.ValueRange>
            {
                protected ValuesWriteRequest(IClientService service, Data.ValueRange body, string spreadsheetId, string range)
                    : base(service, body, spreadsheetId, range)
                {
                    RequestParameters.Add("valueInputOption", new Parameter { Name = "valueInputOption", IsRequired = false, ParameterType = "query" });
                }

                /// <summary>
                /// The library's enum starts with INPUTVALUEOPTIONUNSPECIFIED = 0, making RAW 1 and
                /// USERENTERED 2 there; the strings sent are the same.
                /// </summary>
                public enum ValueInputOptionEnum
                {
                    [StringValue("RAW")] RAW = 0,
                    [StringValue("USER_ENTERED")] USERENTERED = 1
                }

                [RequestParameter("valueInputOption", RequestParameterType.Query)]
                public virtual ValueInputOptionEnum? ValueInputOption { get; set; }
            }

            /// <summary>
            /// Append replies are read as ValueRange here, not as the library's
            /// AppendValuesResponse, and InsertDataOption is not offered.
            /// </summary>
            public class AppendRequest : ValuesWriteRequest
            {
                public AppendRequest(IClientService service, Data.ValueRange body, string spreadsheetId, string range)
                    : base(service, body, spreadsheetId, range) { }

                public override string MethodName => "append";
                public override string HttpMethod => "POST";
                public override string RestPath => base.RestPath + ":append";
            }

            public class GetRequest : ValuesRequest<Data.ValueRange>
            {
                public GetRequest(IClientService service, string spreadsheetId, string range)
                    : base(service, null, spreadsheetId, range) { }

                public override string MethodName => "get";
                public override string HttpMethod => "GET";
            }

            /// <summary>
            /// Update replies are read as ValueRange here, not as the library's
            /// UpdateValuesResponse.
            /// </summary>
            public class UpdateRequest : ValuesWriteRequest
            {
                public UpdateRequest(IClientService service, Data.ValueRange body, string spreadsheetId, string range)
                    : base(service, body, spreadsheetId, range) { }

                public override string MethodName => "update";
                public override string HttpMethod => "PUT";
            }
        }
    }
}

namespace Google.Apis.Sheets.v4.Data
{
    /// <summary>Cells of a range; the reply of a get, and the body of an append or an update.</summary>
    public class ValueRange : Google.Apis.Requests.IDirectResponseSchema
    {
        /// <summary>
        /// This ValueRange lacks the library's Range and MajorDimension, so those fields of a reply
        /// are dropped.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("values")]
        public virtual IList<IList<object>>? Values { get; set; }

        public virtual string? ETag { get; set; }
    }
}
