using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class AutoUpdateManagerTests
    {
        // Serves one manifest on loopback and checks it as the program does at start.
        private static async Task<UpdateCheckResult> Check(string manifest)
        {
            // Port 0 makes the system pick a free port, and the probe is stopped again so the
            // HttpListener can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Serves exactly one request on another thread; GetContext blocks until the check
                // below connects, and the request path is ignored.
                Task serve = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(manifest);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                UpdateCheckResult result = await AutoUpdateManager.CheckForUpdateAsync($"http://127.0.0.1:{port}/APP/update.json");
                // Awaiting here surfaces any server-side exception and lets the response finish
                // before the listener is disposed.
                await serve;
                return result;
            }
        }

        [Fact]
        public async Task ANewerVersionIsOfferedWithItsManifest()
        {
            UpdateCheckResult result = await Check("{\"version\":\"8.1.0.2\",\"packageUrl\":\"http://127.0.0.1/APP/update.zip\",\"notes\":[\"n\"]}");

            Assert.True(result.HasUpdate);
            Assert.Equal("8.1.0.2", result.Manifest.Version);
            Assert.Equal("http://127.0.0.1/APP/update.zip", result.Manifest.PackageUrl);
        }

        [Fact]
        public async Task TheCurrentVersionOrAManifestWithoutPackageIsNotAnUpdate()
        {
            UpdateCheckResult current = await Check("{\"version\":\"8.1.0.1\",\"packageUrl\":\"http://127.0.0.1/APP/update.zip\"}");
            // Even a higher version is not offered without a packageUrl.
            UpdateCheckResult noPackage = await Check("{\"version\":\"9.0.0.0\"}");

            Assert.False(current.HasUpdate);
            Assert.Equal("当前已经是最新版本：8.1.0.1。", current.Message);
            Assert.False(noPackage.HasUpdate);
            Assert.Equal("Update manifest is missing version or packageUrl.", noPackage.Message);
        }
    }
}
