using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace WelbeTia.Services
{
    /// <summary>
    /// Holds the HttpClient, logger and cookie container that MainWindow and MainChartViewModel
    /// share with UpgradeService; nothing else is asked of it yet.
    /// </summary>
    public class SaltService
    {
        private readonly HttpClient _client;
        private readonly ILogger<SaltService> _logger;
        private readonly CookieContainer _cookies;

        public SaltService(HttpClient client, ILogger<SaltService> logger, CookieContainer cookies)
        {
            _client = client;
            _logger = logger;
            _cookies = cookies;
        }
    }
}
