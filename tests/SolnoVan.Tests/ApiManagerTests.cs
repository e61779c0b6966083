/*
 * Tests ApiManager against an HttpListener on a free loopback port. They check that each
 * endpoint's JSON ends up in the DTO fields, and that an unreachable base makes both getters
 * return null. Serve answers a single request in a background task, so each served test makes
 * exactly one call. The using block stops the listener afterwards.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SolnoVan.Dtos;
using Xunit;

namespace SolnoVan.Tests
{
    public class ApiManagerTests
    {
        /// <summary>
        /// Binding to port 0 makes the system pick a free port. The listener is then stopped, so
        /// HttpListener can take that port, or nothing listens on it at all.
        /// </summary>
        private static string FreeBaseApi()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        // Answers one request on 127.0.0.1: the json at path, 404 elsewhere
        private static HttpListener Serve(string path, string json, out string baseApi)
        {
            baseApi = FreeBaseApi();
            var listener = new HttpListener();
            listener.Prefixes.Add(baseApi + "/");
            listener.Start();
            Task.Run(() =>
            {
                // GetContext blocks until the one request arrives, after which the task ends and
                // later requests get no answer.
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(json);
                // Any other path gets 404, which WebClient raises as WebException. The getter then
                // returns null, and the test fails at its asserts instead of reading the wrong
                // data.
                context.Response.StatusCode = context.Request.Url.AbsolutePath == path ? 200 : 404;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            return listener;
        }

        [Fact]
        public void GetFirmwareVersionsListReadsEachField()
        {
            string baseApi;
            // The JSON number 1.5 is read into the decimal Version, which is why the assert
            // compares against 1.5m.
            string json = "[{\"Version\": 1.5, \"Name\": \"Firmware 1.5\", \"Relese\": true, \"Link\": \"https://files.example/v1.5.hex\"}]";
            using (Serve("/api/firmwares", json, out baseApi))
            {
                List<FirmwareDto> versions = new ApiManager.ApiManager(baseApi).GetFirmwareVersionsList();

                // Assert.Single fails if the list is null (the server was not reached) or holds
                // anything but one entry.
                FirmwareDto firmware = Assert.Single(versions);
                Assert.Equal(1.5m, firmware.Version);
                Assert.Equal("Firmware 1.5", firmware.Name);
                Assert.True(firmware.Relese);
                Assert.Equal("https://files.example/v1.5.hex", firmware.Link);
            }
        }

        [Fact]
        public void GetLatestAppVerisonReadsTheVersion()
        {
            string baseApi;
            using (Serve("/api/appversion", "{\"Version\": 2.1}", out baseApi))
            {
                Assert.Equal(2.1m, new ApiManager.ApiManager(baseApi).GetLatestAppVerison().Version);
            }
        }

        [Fact]
        public void NullWhenTheApiCantBeReached()
        {
            // No listener is started on this port, so the connection is refused, WebClient throws
            // WebException and each getter returns null.
            var apiManager = new ApiManager.ApiManager(FreeBaseApi());

            Assert.Null(apiManager.GetFirmwareVersionsList());
            Assert.Null(apiManager.GetLatestAppVerison());
        }
    }
}
