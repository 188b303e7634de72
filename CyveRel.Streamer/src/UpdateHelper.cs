/*
 * Checks the server for a newer streamer package and, if one exists, downloads it and hands
 * installation to the daemon before quitting the app. CheckForUpdatesAsync returns false when
 * already current, true once the update is handed off, and null on any failure.
 * IsLatestVersionAsync compares against a plain-text version file. It also scans the hosts file
 * for an entry for a fixed host name, and if one is found it sets HasModifiedHostFile and reports
 * false.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AppKit;
using CyveRel.Core;
using CyveRel.Interfaces;

namespace CyveRel.Streamer
{
    internal static class UpdateHelper
    {
        /// <summary>
        /// JSON shape of the update manifest; "binary" maps to Hash, and neither Hash nor Length is
        /// read here.
        /// </summary>
        private struct UpdateInfo
        {
            [JsonPropertyName("url")]
            public string Url { get; set; }

            [JsonPropertyName("version")]
            public Version Version { get; set; }

            [JsonPropertyName("binary")]
            public string Hash { get; set; }

            [JsonPropertyName("length")]
            public int Length { get; set; }
        }

        /// <summary>
        /// File.Create overwrites this file on every download.
        /// </summary>
        private const string PackageFileName = "/tmp/CyveRel.Streamer.Setup.pkg";

        /// <summary>
        /// Matches a hosts line with a leading address token followed by a host name; with no
        /// unnamed groups, Address is group 1 and Host is group 2.
        /// </summary>
        private static readonly Regex _fennorexRegex = new Regex(@"^\s*(?<Address>[a-zA-Z0-9.:]+)\s+(?<Host>[\w.-]+)", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.CultureInvariant);

        private static readonly HttpClient _client = new HttpClient
        {
            BaseAddress = new Uri($"https://{ServerRegionExtensions.ServerHost}/files/"),
            Timeout = TimeSpan.FromSeconds(5)
        };

        static UpdateHelper()
        {
            // Asks that the manifest not be served from a cache, so a new release is seen at once.
            _client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue() { NoCache = true };
        }

        public static async Task<bool?> CheckForUpdatesAsync(Action downloadingAction = null)
        {
            try
            {
                using var get = await _client.GetAsync("updatesMacOS.txt");
                var info = await get.Content.ReadFromJsonAsync<UpdateInfo>();

                // An equal or older manifest version means there is nothing to install.
                if (info.Version <= AssemblyHelper.Version)
                    return false;

                using (var pipe = await DaemonHelper.ConnectAsync().ConfigureAwait(false)) //We connect to the Daemon first to make sure it's responding
                {
                    using var stream = await _client.GetStreamAsync("CyveRel.Streamer.Setup.pkg");
                    using (var fileStream = File.Create(PackageFileName))
                    {
                        // Called after the package file is created but before any bytes are
                        // copied.
                        downloadingAction?.Invoke();
                        await stream.CopyToAsync(fileStream).ConfigureAwait(false);
                    }

                    // Runs after the file stream is closed, so the package on disk is complete.
                    DaemonHelper.Execute(pipe, DaemonOperation.Update);
                }

                // Quits after half a second on the UI scheduler without awaiting it, so true is
                // returned first.
                Task.Delay(500).ContinueWith(_ => NSApplication.SharedApplication.Terminate(null), AppDelegate.UIScheduler).Forget();

                return true;
            }
            catch
            {
            }

            // Any exception, including the 5 s timeout or a malformed manifest, ends up here as
            // null.
            return null;
        }

        public static Task<bool?> IsLatestVersionAsync()
        {
            return Task.Run<bool?>(async () =>
            {
                try
                {
                    using var client = new HttpClient();
                    client.BaseAddress = new Uri($"https://{ServerRegionExtensions.ServerHost}/files/version.txt");
                    client.Timeout = TimeSpan.FromSeconds(10);

                    // The request starts before the hosts file is read, so both run at the same
                    // time.
                    var getTask = client.GetStringAsync(string.Empty);

                    const string path = "/private/etc/hosts";
                    if (File.Exists(path))
                    {
                        string contents = File.ReadAllText(path);
                        foreach (Match match in _fennorexRegex.Matches(contents))
                        {
                            if (match.Groups[2].Value.Contains("streamer.example", StringComparison.OrdinalIgnoreCase))
                            {
                                DynamicSettings.Default.HasModifiedHostFile = true;
                                // The pending request is abandoned, and the result is false rather
                                // than null.
                                return false;
                            }
                        }
                    }

                    var response = await getTask.ConfigureAwait(false);

                    // An unparsable response gives false. Example: local 1.2.0 with server "1.1.9"
                    // gives true, and with "1.3" gives false.
                    return Version.TryParse(response, out var version) && AssemblyHelper.Version >= version;
                }
                catch
                {
                    //ignore
                }

                return null;
            });
        }
    }
}
