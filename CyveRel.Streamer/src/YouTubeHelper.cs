/*
 * Downloads a video by running yt-dlp as a child process and reporting progress parsed from its
 * output. Once per run, DownloadVideoAsync first asks the daemon to install or update yt-dlp. It
 * then starts the process and returns a task that the Exited handler completes with the file name
 * parsed from stdout, or faults with the stderr text. A single download is tracked through the
 * shared _process and _tcs; CancelDownload clears both, and the Exited handler of a replaced
 * process returns without touching them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CyveRel.Core;

namespace CyveRel.Streamer {
    /// <summary>
    /// IsNewYouTubeDownload is true only when yt-dlp did not report the file as already downloaded
    /// and the URL contains "youtu".
    /// </summary>
    struct DownloadResult {
        public string FileName;
        public bool IsNewYouTubeDownload;
    }

    internal static class YouTubeHelper {
        /// <summary>
        /// Captures the percentage from a line such as "[download]  42.5% of 10.00MiB", giving
        /// "42.5" for the progress report.
        /// </summary>
        private static readonly Regex _downloadPercentageRegex =
            new Regex(@"\[download\] \s*([0-9]*\.?[0-9]?)% of");

        private static readonly Regex _downloadedRegex =
            new Regex(@"\[download\] Destination: (.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        private static readonly Regex _mergedRegex =
            new Regex(@"\[.*\] Merging formats into ""(.*)""",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _alreadyDownloadedRegex =
            new Regex(@"\[download\] (.*) has already been downloaded",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string YTdlpPath = "/usr/local/bin/yt-dlp";

        /// <summary>
        /// Cleared before the daemon call, so only the first call of the run installs or updates
        /// yt-dlp, even when that step fails.
        /// </summary>
        private static bool _checkForUpdate = true;

        /// <summary>
        /// Marks the current download; CancelDownload sets it to null, and any Exited handler whose
        /// process differs from it returns early.
        /// </summary>
        private static Process _process;
        private static TaskCompletionSource<DownloadResult> _tcs;

        public static async Task<DownloadResult> DownloadVideoAsync(string url, string destinationPath,
            IProgress<float> progress) {
            if (_checkForUpdate) {
                _checkForUpdate = false;
                // If YtDlp doesn't exist in that path
                if (!File.Exists(YTdlpPath)) {
                    await DaemonHelper.ExecuteAsync(DaemonOperation.InstallYTdlp).ConfigureAwait(false);
                } else {
                    await DaemonHelper.ExecuteAsync(DaemonOperation.UpdateYTdlp).ConfigureAwait(false);
                }
            }
            
            if (!Directory.Exists(destinationPath)) {
                Directory.CreateDirectory(destinationPath);
            }
            
            var outputFilePath = Path.Combine(destinationPath, "%(title)s.%(ext)s");

            // Only one download is tracked at a time; a new call cancels the previous one, whose
            // caller sees the cancellation, and replaces its completion source and process.
            CancelDownload();
            _tcs = new TaskCompletionSource<DownloadResult>();

            var startInfo = new ProcessStartInfo(YTdlpPath) {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Each entry becomes one argument with no shell quoting. "--" ends option parsing so a
            // URL starting with "-" is not read as an option, and a null URL is passed as an empty
            // string.
            foreach (var argument in new[] {
                         "-f", "bestvideo+bestaudio[ext=m4a]/mp4", "-o", outputFilePath,
                         "--ffmpeg-location", AssemblyHelper.ExecutableDirectory, "--compat-opt", "prefer-vp9-sort",
                         "--restrict-filenames", "--user-agent", "", "--", url ?? string.Empty
                     }) {
                startInfo.ArgumentList.Add(argument);
            }
            
            var standardOutput = new StringBuilder();
            var standardError = new StringBuilder();

            var process = new Process {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            };
            process.OutputDataReceived += (s, e) => {
                if(!string.IsNullOrEmpty(e.Data) && !_tcs.Task.IsCanceled) {
                    var downloadMatch = _downloadPercentageRegex.Match(e.Data);
                    // Invariant culture keeps "." as the decimal point whatever the system locale.
                    if(downloadMatch.Success && float.TryParse(downloadMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var downloadProgress)) {
                        progress.Report(downloadProgress);
                    }
                    standardOutput.AppendLine(e.Data);
                }
            };
            process.ErrorDataReceived += (s, e) => {
                standardError.AppendLine(e.Data);
            };
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) => {
                using var proc = (Process) s;
                // A process that a newer download replaced, or that CancelDownload cleared, is
                // ignored here; the using declaration still disposes it.
                if (proc != _process) {
                    return;
                }
                // Exited can come before the last output lines; this waits until both readers are done.
                proc.WaitForExit();
                if (proc.ExitCode == 0) {
                    _checkForUpdate = false;
                    string output = standardOutput.ToString();
                    // The merge line is tried first, then the first Destination line, then the
                    // already-downloaded line. The first match supplies the file name, and only
                    // the last marks the result as not new.
                    var match = _mergedRegex.Match(output);
                    bool alreadyDownloaded = false;
                    if (!match.Success) {
                        match = _downloadedRegex.Match(output);
                        if (!match.Success) {
                            match = _alreadyDownloadedRegex.Match(output);
                            if (match.Success) {
                                alreadyDownloaded = true;
                            } else if (proc == _process) {
                                _tcs.TrySetException(new ArgumentException($"File downloaded but couldn't parse the fileName.\nYour video was downloaded to {DynamicSettings.Default.VideosRootPath}"));
                            }
                        }
                    }

                    // When nothing matched, the exception above is already set, so this
                    // TrySetResult does nothing; otherwise Trim drops trailing whitespace such as
                    // a carriage return.
                    var result = new DownloadResult {
                        FileName = match.Groups[1].Value.Trim(),
                        IsNewYouTubeDownload = !alreadyDownloaded && url.Contains("youtu", StringComparison.InvariantCultureIgnoreCase)
                    };
                    _tcs.TrySetResult(result);
                } else {
                    if (_process == proc) {
                        _tcs.TrySetException(new Exception(standardError.ToString()));
                    }
                }
            };
            // Set before Start so the Exited handler treats this process as current even if it
            // exits at once.
            _process = process;
            process.Start();
            // OutputDataReceived and ErrorDataReceived fire only after these calls, and the calls
            // must come after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return await _tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Interlocked.Exchange reads and clears _process in one step, so two concurrent calls
        /// cannot both kill the same process, and the process's later Exited handler sees a
        /// mismatch and returns.
        /// </summary>
        public static void CancelDownload() {
            _tcs?.TrySetCanceled();
            var process = Interlocked.Exchange(ref _process, null);
            process?.KillGracefully();
        }
    }
}
