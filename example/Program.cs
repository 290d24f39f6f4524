using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElvoLio;
using Newtonsoft.Json;
using Splat;
using Squirrel.blockmap;
using Squirrel.Update;

namespace Squirrel.Example
{
    /// <summary>
    /// Usage: Squirrel.Example.exe BASE_URL CURRENT_VERSION DIR [DOH_URL...]. Asks before updating
    /// DIR to the release in BASE_URL/latest.json: differentially, else by a whole download.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Squirrel.Example.exe BASE_URL CURRENT_VERSION DIR [DOH_URL...]");
                return 2;
            }

            Locator.CurrentMutable.RegisterConstant(new ConsoleLogger(), typeof(ILogger));
            // The tasks below are waited for on this thread, so their continuations must not be
            // posted back to it.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            string baseUrl = args[0], currentVersion = args[1], dir = args[2];

            string json;
            using (var httpHelper = new HttpHelper())
            {
                json = httpHelper.GetTextAsync(baseUrl + "latest.json").GetAwaiter().GetResult();
            }
            if (json == null)
            {
                Console.WriteLine("no latest.json at " + baseUrl);
                return 1;
            }
            var latest = JsonConvert.DeserializeObject<LatestInfo>(json);

            var answer = CheckedMessageBox.Show($"发现新版本 {latest.Version}，是否更新？", "更新",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            Console.WriteLine($"button: {answer.Result}, checked: {answer.IsChecked}");
            if (answer.Result == DialogResult.Cancel)
            {
                return 0;
            }

            var newFilePath = Path.Combine(dir, latest.Path);
            if (new BlockmapUpdater(latest, baseUrl, currentVersion, dir).DownloadDifferentialAsync().GetAwaiter().GetResult())
            {
                Console.WriteLine("differential update done: " + newFilePath);
                return 0;
            }

            if (args.Length > 3)
            {
                DnsHelper.DOH_SERVER_URLS = args.Skip(3).ToArray();
            }
            var host = new Uri(baseUrl).Host;
            var addresses = new DnsHelper().GetDoHTypeAIPs(host);
            Console.WriteLine($"DoH addresses of {host}: {string.Join(", ", addresses)}");
            using (var client = new WebClientWithTimeout())
            {
                if (addresses.Count > 0)
                {
                    client.SetHostIPFromDoH(addresses[0]);
                }
                try
                {
                    client.DownloadFileTaskAsync(baseUrl + latest.Path, newFilePath).GetAwaiter().GetResult();
                    Console.WriteLine("full download done: " + newFilePath);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("full download failed: " + ex.Message);
                    return 1;
                }
            }
        }
    }
}
