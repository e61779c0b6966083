/*
 * Reads firmware and app version data from a web API as JSON. Each public getter joins its fixed
 * path onto BaseApi and hands it to Get. Get downloads the body with WebClient and turns it into
 * the requested DTO with Json.NET. Only a WebException becomes null; malformed JSON still throws.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using SolnoVan.Dtos;

namespace SolnoVan.ApiManager
{
    public class ApiManager
    {
        public const string FirmwaresPath = "/api/firmwares";
        public const string AppVersionPath = "/api/appversion";

        public string BaseApi { get; set; }

        /// <summary>
        /// Default parameter values must be compile-time constants, so MainWindow.CalreRexBaseApi
        /// has to be a const; tests pass a local base instead.
        /// </summary>
        public ApiManager(string baseApi = MainWindow.CalreRexBaseApi)
        {
            this.BaseApi = baseApi;
        }

        // null when the api can't be reached
        public List<FirmwareDto> GetFirmwareVersionsList()
        {
            return this.Get<List<FirmwareDto>>(FirmwaresPath);
        }

        // null when the api can't be reached
        public AppVersionDto GetLatestAppVerison()
        {
            return this.Get<AppVersionDto>(AppVersionPath);
        }

        private T Get<T>(string path) where T : class
        {
            try
            {
                using (var client = new WebClient())
                {
                    return JsonConvert.DeserializeObject<T>(client.DownloadString(this.BaseApi + path));
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
