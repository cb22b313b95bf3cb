// Stand-in for the hosting framework's BITS downloader: the downloader contract and a downloader
// that fetches a job's files over HTTP on a background thread and checks each file's hash.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Torritix.Client.Framework.Downloader.Interfaces;
using Torritix.Client.Framework.Security;

namespace Torritix.Client.Framework.Downloader.Interfaces
{
    /// <summary>
    /// Hash algorithms of a download; the values line up with HashType.
    /// </summary>
    public enum VerificationCodeType
    {
        None,
        Md5,
        Sha1,
        Sha256,
        Sha384,
        Sha512
    }

    public class FileDownload
    {
        public string SourceUrl { get; set; }
        public string DestinationFileName { get; set; }
        public VerificationCodeType HashType { get; set; }
        public string Hash { get; set; }
    }

    public class JobContext
    {
        public string JobId { get; set; }
        public string JobName { get; set; }
    }

    public class DownloadEventArgs : EventArgs
    {
        public string JobId { get; set; }
        public bool IsChecksumValidationSuccessful { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorReason { get; set; }
    }

    public class LogRequestArgs : EventArgs
    {
        public string Entry { get; set; }
        public string ModuleId { get; set; }
    }

    public interface IDownloader
    {
        event EventHandler<DownloadEventArgs> DownloadComplete;
        event EventHandler<DownloadEventArgs> DownloadError;
        event EventHandler<LogRequestArgs> LogEntryRequest;

        /// <summary>
        /// Starts a job for the files; null when it could not be started.
        /// </summary>
        JobContext Download(string jobName, List<FileDownload> files, NetworkCredential credential);
    }
}

namespace Torritix.Client.Framework.Downloader.BITSDownloader
{
    public class FileDownloader : IDownloader
    {
        public static FileDownloader Instance { get; } = new FileDownloader();

        public event EventHandler<DownloadEventArgs> DownloadComplete;
        public event EventHandler<DownloadEventArgs> DownloadError;
        public event EventHandler<LogRequestArgs> LogEntryRequest;

        public JobContext Download(string jobName, List<FileDownload> files, NetworkCredential credential)
        {
            var job = new JobContext { JobId = Guid.NewGuid().ToString(), JobName = jobName };
            Task.Run(() => RunJob(job, files, credential));
            return job;
        }

        private async Task RunJob(JobContext job, List<FileDownload> files, NetworkCredential credential)
        {
            var args = new DownloadEventArgs { JobId = job.JobId, IsChecksumValidationSuccessful = true };
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { Credentials = credential }))
                {
                    foreach (var file in files)
                    {
                        LogEntryRequest?.Invoke(this, new LogRequestArgs { Entry = "Downloading " + file.SourceUrl, ModuleId = job.JobName });
                        using (var response = await client.GetAsync(file.SourceUrl))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                args.ErrorCode = (int)response.StatusCode;
                                args.ErrorReason = response.ReasonPhrase;
                                DownloadError?.Invoke(this, args);
                                return;
                            }
                            File.WriteAllBytes(file.DestinationFileName, await response.Content.ReadAsByteArrayAsync());
                        }
                        args.IsChecksumValidationSuccessful &= HashMatches(file);
                    }
                }
            }
            catch (Exception ex)
            {
                args.ErrorCode = ex.HResult;
                args.ErrorReason = ex.Message;
                DownloadError?.Invoke(this, args);
                return;
            }
            DownloadComplete?.Invoke(this, args);
        }

        private static bool HashMatches(FileDownload file)
        {
            using (var hasher = CryptoHelper.CreateHasher((HashType)file.HashType))
            using (var stream = File.OpenRead(file.DestinationFileName))
            {
                return string.Equals(BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty), file.Hash, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
