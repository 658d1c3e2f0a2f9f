/*
 * Checks a JSON manifest over HTTP for a newer version, and can then download the zip package and
 * hand installation to a hidden PowerShell script. CheckForUpdateAsync downloads, deserializes and
 * validates the manifest, compares it with GetCurrentVersion, and reports the outcome as an
 * UpdateCheckResult instead of throwing. DownloadAndInstallAsync takes that manifest, writes the
 * package and script to a per-user folder, and starts PowerShell with the current process id. The
 * script waits until that process has exited, then replaces the application files and restarts the
 * executable, so the caller must exit for the install to go ahead. The C# side and the script
 * append to the same log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    /// <summary>
    /// Maps the manifest's lowercase JSON keys onto properties; keys absent from the JSON leave the
    /// property null or false.
    /// </summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "packageUrl")]
        public string PackageUrl { get; set; }

        [DataMember(Name = "force")]
        public bool Force { get; set; }

        [DataMember(Name = "notes")]
        public string[] Notes { get; set; }
    }

    /// <summary>
    /// HasUpdate is set and Manifest filled only when a valid, strictly newer remote version was
    /// found; in every other case Message carries the reason.
    /// </summary>
    internal sealed class UpdateCheckResult
    {
        public bool HasUpdate { get; set; }
        public string Message { get; set; }
        public UpdateManifest Manifest { get; set; }
    }

    internal static class AutoUpdateManager
    {
        /// <summary>
        /// Manifest location used when CheckForUpdateAsync is called without an argument.
        /// </summary>
        public const string DefaultManifestUrl = "http://updates.example:9210/app/update.json";

        public static Version GetCurrentVersion()
        {
            Version parsedVersion;
            // The fixed version string comes before the assembly version and is the value remote
            // versions are compared with.
            if (Version.TryParse("8.1.0.1", out parsedVersion))
            {
                return parsedVersion;
            }

            // Reached only if the fixed string fails to parse; a missing assembly version falls
            // back to 1.0.0.0.
            Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return assemblyVersion ?? new Version(1, 0, 0, 0);
        }

        public static async Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl = DefaultManifestUrl)
        {
            UpdateCheckResult result = new UpdateCheckResult();

            try
            {
                // Any exception from the download, a bad URI or malformed JSON is caught below and
                // becomes the result message.
                string jsonContent = await DownloadStringAsync(manifestUrl).ConfigureAwait(false);
                UpdateManifest manifest = DeserializeManifest(jsonContent);

                if (manifest == null)
                {
                    result.Message = "Invalid update manifest.";
                    return result;
                }

                if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
                {
                    result.Message = "Update manifest is missing version or packageUrl.";
                    return result;
                }

                Version remoteVersion;
                // Version.TryParse needs two to four numeric parts: "8.2" parses, while "v8.2"
                // fails.
                if (!Version.TryParse(manifest.Version, out remoteVersion))
                {
                    result.Message = "Invalid update version format.";
                    return result;
                }

                Version currentVersion = GetCurrentVersion();
                if (remoteVersion <= currentVersion)
                {
                    result.Message = string.Format("当前已经是最新版本：{0}。", currentVersion);
                    return result;
                }

                result.HasUpdate = true;
                result.Manifest = manifest;
                result.Message = string.Format("发现新版本：{0}。", remoteVersion);
            }
            catch (Exception ex)
            {
                result.Message = "检查更新失败：" + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns true once the updater script is running in the background; the files are
        /// replaced only after this process exits. Bad arguments, failed downloads and an updater
        /// that quits at once all throw.
        /// </summary>
        public static async Task<bool> DownloadAndInstallAsync(UpdateManifest manifest, string appDirectory, string mainExeName, int currentProcessId, Action<int, string> progress = null)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException("manifest");
            }

            if (string.IsNullOrWhiteSpace(appDirectory))
            {
                throw new ArgumentException("appDirectory is required.", "appDirectory");
            }

            if (string.IsNullOrWhiteSpace(mainExeName))
            {
                throw new ArgumentException("mainExeName is required.", "mainExeName");
            }

            // The folder is fixed, so each run overwrites update.zip and the script and keeps
            // appending to the same log.
            string tempRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsFormsApp1", "update");
            Directory.CreateDirectory(tempRoot);

            string packagePath = Path.Combine(tempRoot, "update.zip");
            string scriptPath = Path.Combine(tempRoot, "apply-update.ps1");
            string logPath = Path.Combine(tempRoot, "updater.log");

            AppendLog(logPath, "开始下载更新包。");
            Report(progress, 8, "正在下载更新包...");

            await DownloadFileAsync(manifest.PackageUrl, packagePath).ConfigureAwait(false);
            AppendLog(logPath, "更新包下载完成。");

            string script = BuildPowerShellScript();
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(scriptPath, script, new UTF8Encoding(false));
            AppendLog(logPath, "准备启动更新程序。");

            Report(progress, 18, "正在准备更新程序...");
            // The current process id lets the script wait until this executable has exited before
            // it overwrites the application directory.
            StartPowerShellUpdater(scriptPath, currentProcessId, packagePath, appDirectory, mainExeName, logPath);
            return true;
        }

        private static UpdateManifest DeserializeManifest(string json)
        {
            // Empty or malformed JSON makes ReadObject throw; a JSON null literal gives null,
            // which the caller reports as an invalid manifest.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                return serializer.ReadObject(stream) as UpdateManifest;
            }
        }

        private static async Task<string> DownloadStringAsync(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // Asks caches between here and the server not to serve a stale copy, so a new
                // version is seen at once.
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                return await client.DownloadStringTaskAsync(new Uri(url)).ConfigureAwait(false);
            }
        }

        private static async Task DownloadFileAsync(string url, string filePath)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                await client.DownloadFileTaskAsync(new Uri(url), filePath).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The script sets errors to stop, polls every 500 ms until the given process is gone, and
        /// extracts the zip into a fresh GUID-named temp folder. It then runs robocopy /MIR, which
        /// also deletes target files that are not in the package. Robocopy exit codes 0 to 7 mean
        /// success and 8 or above mean failure. The script checks that the executable exists and
        /// starts it, and always removes the temp folder afterwards.
        /// </summary>
        private static string BuildPowerShellScript()
        {
            return @"
param(
    [int]$TargetPid,
    [string]$ZipPath,
    [string]$TargetDir,
    [string]$ExeName,
    [string]$LogPath
)

$ErrorActionPreference = 'Stop'

function Write-Log([string]$Message) {
    $line = '{0} {1}' -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $Message
    Add-Content -LiteralPath $LogPath -Value $line
}

New-Item -ItemType Directory -Path (Split-Path -Parent $LogPath) -Force | Out-Null
Write-Log 'Updater started.'
Write-Log ('PID={0}' -f $TargetPid)
Write-Log ('ZipPath={0}' -f $ZipPath)
Write-Log ('TargetDir={0}' -f $TargetDir)
Write-Log ('ExeName={0}' -f $ExeName)

while (Get-Process -Id $TargetPid -ErrorAction SilentlyContinue) {
    Start-Sleep -Milliseconds 500
}

$stage = Join-Path $env:TEMP ('WindowsFormsApp1_Update_' + [Guid]::NewGuid().ToString('N'))
New-Item -ItemType Directory -Path $stage | Out-Null

try {
    Write-Log ('Extracting to {0}' -f $stage)
    Expand-Archive -Path $ZipPath -DestinationPath $stage -Force
    Write-Log 'Archive extracted.'
    Write-Log 'Mirroring files to target directory.'
    robocopy $stage $TargetDir /MIR /R:2 /W:1 /NFL /NDL /NJH /NJS | Out-Null
    $copyExitCode = $LASTEXITCODE
    Write-Log ('Robocopy exit code: {0}' -f $copyExitCode)
    if ($copyExitCode -ge 8) {
        throw ('Robocopy failed with exit code {0}' -f $copyExitCode)
    }
    Write-Log 'Copy complete.'
    $exePath = Join-Path $TargetDir $ExeName
    if (-not (Test-Path -LiteralPath $exePath)) {
        throw ('Target executable not found: ' + $exePath)
    }

    Write-Log ('Starting {0}' -f $exePath)
    Start-Process -FilePath $exePath -WorkingDirectory $TargetDir
    Write-Log 'Restart process launched.'
}
catch {
    Write-Log ('ERROR: ' + $_.Exception.Message)
    throw
}
finally {
    if (Test-Path $stage) {
        Remove-Item $stage -Recurse -Force -ErrorAction SilentlyContinue
    }
    Write-Log 'Updater finished.'
}";
        }

        private static void StartPowerShellUpdater(string scriptPath, int currentProcessId, string packagePath, string targetDir, string mainExeName, string logPath)
        {
            AppendLog(logPath, "启动更新脚本。");

            // -NoProfile skips user profile scripts, and -ExecutionPolicy Bypass lets the unsigned
            // script run whatever the machine's policy is.
            string arguments = string.Format(
                "-NoProfile -ExecutionPolicy Bypass -File \"{0}\" -TargetPid {1} -ZipPath \"{2}\" -TargetDir \"{3}\" -ExeName \"{4}\" -LogPath \"{5}\"",
                scriptPath,
                currentProcessId,
                packagePath,
                targetDir,
                mainExeName,
                logPath);

            // UseShellExecute must be false so output can be redirected and the window hidden; the
            // redirected streams are read only if the script exits early.
            Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = arguments,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

            try
            {
                if (process == null)
                {
                    AppendLog(logPath, "更新程序启动失败：无法创建进程。");
                    throw new InvalidOperationException("无法启动更新程序。");
                }

                // The script cannot finish within 1.5 seconds while this process is still alive,
                // so an exit this quick means it failed; its output is collected into the log and
                // the exception.
                if (process.WaitForExit(1500))
                {
                    string stdOut = process.StandardOutput.ReadToEnd();
                    string stdErr = process.StandardError.ReadToEnd();
                    string detail = "更新程序启动后立即退出。";
                    if (!string.IsNullOrWhiteSpace(stdOut))
                    {
                        detail += Environment.NewLine + "STDOUT: " + stdOut.Trim();
                    }
                    if (!string.IsNullOrWhiteSpace(stdErr))
                    {
                        detail += Environment.NewLine + "STDERR: " + stdErr.Trim();
                    }
                    AppendLog(logPath, detail);
                    throw new InvalidOperationException(detail);
                }

                AppendLog(logPath, "更新程序已在后台运行。");
            }
            finally
            {
                if (process != null)
                {
                    // Dispose releases only the handle; the PowerShell process keeps running.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Lets callers pass no progress callback.
        /// </summary>
        private static void Report(Action<int, string> progress, int percent, string message)
        {
            if (progress != null)
            {
                progress(percent, message);
            }
        }

        /// <summary>
        /// Catches every exception, so a failure to write the log never stops a check or an
        /// install.
        /// </summary>
        private static void AppendLog(string logPath, string message)
        {
            try
            {
                string directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Uses the same timestamp format as the script's Write-Log, so lines from both
                // sides line up in one file.
                string line = string.Format("{0} {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message);
                File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
