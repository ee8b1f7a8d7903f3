/*
 * Downloads one update package at a time over a shared HttpClient and keeps the last server ETag,
 * so a repeated request can be settled by a HEAD check instead of a full transfer. Download checks
 * the target and takes the file name from the URL, DownloadFile runs DownloadFileAsync on the
 * thread pool, and the outcome is reported only through the completion and error events. An
 * existing copy of the file is kept as a backup until the new one is in place. The _downloading
 * flag makes Download ignore new calls while one is running.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using Microsoft.VisualStudio.Threading;
using Log = Shared.Debug.Log;

using Shared.Utility.Version;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.
namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class FileDownloader {
        /// <summary>
        /// Static, so the timeout, buffer limit and User-Agent set in each constructor apply to
        /// every instance, and each construction appends another product entry to the shared
        /// User-Agent header.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Arguments are the file path, the forceUpdate flag given to Download, and whether the
        /// transfer was skipped because the ETag matched an existing file.
        /// </summary>
        public event Func<string, bool, bool, Task>? OnDownloadCompletedAsync;
        public event Func<Exception, Task>? OnDownloadErroredAsync;
        private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);

        private readonly string _downloadDestinationPath;
        /// <summary>
        /// 450 * 1000 * 1000 = 450,000,000 bytes, applied to the shared client.
        /// </summary>
        private const long MaxResponseContentBufferSizeInBytes = 450 * 1000 * 1000;
        /// <summary>
        /// Set by Download and cleared when DownloadFileAsync finishes or fails; while it is set,
        /// Download ignores new calls.
        /// </summary>
        private bool _downloading;
        /// <summary>
        /// Set by derived classes; when true and no backup exists, a failed download also tries to
        /// remove the destination directory, which succeeds only if it is empty.
        /// </summary>
        protected bool UsesTemporaryDirs;
        /// <summary>
        /// ETag of the last completed download; while it is null, before any download or after
        /// ClearCache, the HEAD check is skipped.
        /// </summary>
        private EntityTagHeaderValue? _lastETag;

        public FileDownloader(string downloadDestinationPath) {
            this._downloadDestinationPath = downloadDestinationPath;
            Client.MaxResponseContentBufferSize = MaxResponseContentBufferSizeInBytes;
            Client.Timeout = this._timeout;
            // Non-ASCII characters are stripped so the version can serve as a header token; with
            // no current version the token is empty.
            var normalizedVersion = ApplicationVersion.Current() == null
                ? ""
                : Regex.Replace(ApplicationVersion.Current()?.Version!, @"[^\u0000-\u007F]+", string.Empty);
            var productHeader = new ProductHeaderValue("EvsatixClient", normalizedVersion);
            var productInfoHeaderValue = new ProductInfoHeaderValue(productHeader);
            Client.DefaultRequestHeaders.UserAgent.Add(productInfoHeaderValue);
        }

        /// <summary>
        /// No-op hook; Download calls it only right after creating a missing parent directory.
        /// </summary>
        public virtual void SetFolderPermission(string path) {}

        protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
        {
            // Not awaited, so Download returns at once and completion or failure shows only
            // through the events.
            Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
        }

        protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate) {
            // A null path ends the task without raising either event or clearing _downloading.
            if (filePath == null)
            {
                return;
            }

            string? previousFilePath = null;

            try {
                // With a known ETag, a HEAD request fetches headers only; an equal ETag plus an
                // existing file short-circuits to the completion event with cachedFile true.
                if (this._lastETag != null) {
                    Log.Info($"We already have a file with ETag: {this._lastETag}. Downloading file headers only to compare tags.");
                    using (var response = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url))) {
                        if (this._lastETag.Equals(response.Headers.ETag) && File.Exists(filePath)) {
                            Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
                            this._downloading = false;
                            await AsyncEvent.InvokeAsync(this.OnDownloadCompletedAsync, filePath, forceUpdate, true);
                            return;
                        }
                    }
                }
                // Moves the existing file aside, replacing any older backup, so the CreateNew
                // stream below finds no file and the old copy can be restored on failure.
                if (File.Exists(filePath))
                {
                    Log.Info("Same update file exists. Backing it up in case the new download fails.");
                    previousFilePath = filePath + "_backup";
                    File.Delete(previousFilePath);
                    File.Move(filePath, previousFilePath);
                }
                // ResponseHeadersRead lets the body stream into the file instead of being buffered
                // first; a non-success status throws into the catch below.
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                    if (!response.IsSuccessStatusCode) {
                        throw new Exception($"Download failed with status code '{(int) response.StatusCode} {response.StatusCode}'.");
                    }
                    await using (var fs = new FileStream(filePath, FileMode.CreateNew)) {
                        // The copy must finish within 15 minutes or WithTimeout throws, sending
                        // control to the restore path in the catch.
                        await response.Content.CopyToAsync(fs).WithTimeout(this._timeout);
                        this._lastETag = response.Headers.ETag;
                    }
                }
                // Re-reads the written file to log its size and SHA-256 as 64 lowercase hex
                // characters, two for each of the 32 hash bytes; the hash is only logged.
                long size = new FileInfo(filePath).Length;
                await using (FileStream fs = new FileStream(filePath, FileMode.Open))
                    await using (BufferedStream bs = new BufferedStream(fs))
                    using (SHA256 sha256 = SHA256.Create()) {
                        byte[] hash = await sha256.ComputeHashAsync(bs);
                        StringBuilder formatted = new StringBuilder(2 * hash.Length);
                        foreach (byte b in hash) {
                            formatted.AppendFormat("{0:x2}", b);
                        }
                        Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {formatted}");
                    }
                // The backup is deleted only after the completion handlers have run.
                await AsyncEvent.InvokeAsync(this.OnDownloadCompletedAsync, filePath, forceUpdate, false);
                if (previousFilePath != null)
                {
                    File.Delete(previousFilePath!);
                }
            } catch (Exception e) {
                _downloading = false;
                Log.Error($"Error during file download. {e}");
                // Failures from any step, the HEAD request included, arrive here: the partial file
                // is deleted and the backup moved back, or, for temporary dirs without a backup,
                // the directory removal is tried; cleanup errors are only logged.
                try
                {
                    File.Delete(filePath);
                    if (previousFilePath != null)
                    {
                        File.Move(previousFilePath!, filePath);
                    }
                    else if (UsesTemporaryDirs)
                    {
                        Directory.Delete(_downloadDestinationPath, false);
                    }
                }
                catch (Exception exception)
                {
                    Log.Warn("Failed to delete failed download in " + filePath + ". " + exception.Message);
                }
                await AsyncEvent.InvokeAsync(this.OnDownloadErroredAsync, e).ConfigureAwait(false);
            }
            // Also reached after the catch, so the flag is false at the end of every path that
            // gets here.
            _downloading = false;

        }

        /// <summary>
        /// Resolves the target path synchronously and hands off to DownloadFile; a URL passed while
        /// _downloading is set is logged and dropped, not stored.
        /// </summary>
        public void Download(string url, bool forceUpdate) {
            if (_downloading) {
                Log.Warn("New url is queued while download in progress.");
                return;
            }
            _downloading = true;

            string downloadDestinationPath = _downloadDestinationPath;
            // Only the parent of the configured destination is checked and created here.
            DirectoryInfo? directoryInfo = Directory.GetParent(downloadDestinationPath);

            if (directoryInfo == null){
                Log.Error("Failed to get parent directory for download path: " + downloadDestinationPath);
                _downloading = false;
                return;
            }

            if (!directoryInfo.Exists) {
                directoryInfo.Create();
                SetFolderPermission(directoryInfo.FullName);
            }

            // The name is the last segment of the URL path, so a query is ignored: a path of
            // /files/setup.msi gives setup.msi, while a path ending in a slash gives an empty name
            // and is rejected.
            string filename = new Uri(url).LocalPath;
            string base_filename = Path.GetFileName(filename);

            if (string.IsNullOrWhiteSpace(base_filename)) {
                Log.Error("Download url doesn't contain a filename: '" + url + "'");
                _downloading = false;
                return;
            }

            downloadDestinationPath = Path.Combine(downloadDestinationPath, base_filename);
            Log.Info($"Starting package download to '{downloadDestinationPath}' from '{url}'.");

            DownloadFile(url, downloadDestinationPath, forceUpdate);
        }

        public void ClearCache() {
            // The next download then skips the HEAD comparison and fetches the full file.
            this._lastETag = null;
        }
    }
}
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.
