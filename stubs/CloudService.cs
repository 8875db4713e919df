// Stand-in for the DMS cloud export service (CloudService and DmsCloudServiceClient, another product's web service).
// The "service" lives in memory on this machine: per job id, its export state and one-job password. Nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CloudService.Enums;
using CloudService.Messages.Responses;

namespace DmsCloudServiceClient
{
    /// <summary>The stand-in service itself: the export of each job, kept in memory.</summary>
    public class DmsCloudServiceApiClient
    {
        public string baseAddress;
        public Dictionary<string, ShortResponse> jobs = new Dictionary<string, ShortResponse>();

        public DmsCloudServiceApiClient(string baseAddress)
        {
            this.baseAddress = (baseAddress ?? "").TrimEnd('/');
        }
    }
}

namespace DmsCloudServiceClient.Messages.Responses
{
    /// <summary>Stand-in: only named by the control module's unused ShowDbSpace.</summary>
    public class DatabaseInfoResponse
    {
    }
}

namespace CloudService.Enums
{
    public enum ExportStates { NotExporting, Exporting, Finished, Cancelled }
}

namespace CloudService.Messages.Responses
{
    public class ShortResponse
    {
        public ExportStates ExportState = ExportStates.NotExporting;
        public string OneJobPassword = "";
        public string OneJobPasswordLink = "";
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }
}

namespace CloudService
{
    /// <summary>Starts, reports and cancels the export of a job to the (stand-in) DMS cloud.</summary>
    public class CloudExport
    {
        private readonly DmsCloudServiceClient.DmsCloudServiceApiClient client;

        public CloudExport(DmsCloudServiceClient.DmsCloudServiceApiClient client)
        {
            this.client = client;
        }

        /// <summary>Starts exporting the job with a new random one-job password.</summary>
        public Task<ShortResponse> StartExportAsync(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
                return Task.FromResult(Error("No job to export."));
            string password = NewPassword();
            ShortResponse job = new ShortResponse { ExportState = ExportStates.Exporting, OneJobPassword = password };
            job.OneJobPasswordLink = client.baseAddress + "/job/" + Uri.EscapeDataString(jobId) + "?ojp=" + password;
            lock (client.jobs)
                client.jobs[jobId] = job;
            return Task.FromResult(Copy(job));
        }

        /// <summary>The job's export; Finished once its current record is older than timeoutS seconds.</summary>
        public Task<ShortResponse> GetExportState(string jobId, DateTime jobStart, DateTime lastRecord, DateTime currentRecord, DateTime now, int timeoutS)
        {
            lock (client.jobs)
            {
                if (jobId == null || !client.jobs.TryGetValue(jobId, out ShortResponse job))
                    return Task.FromResult(Error("Job '" + jobId + "' is not being exported (unknown or cancelled)."));
                DateTime latest = currentRecord > jobStart ? currentRecord : jobStart;
                if (job.ExportState == ExportStates.Exporting && (now - latest).TotalSeconds > timeoutS)
                    job.ExportState = ExportStates.Finished;
                return Task.FromResult(Copy(job));
            }
        }

        /// <summary>Drops the job's export.</summary>
        public void Cancel(string jobId)
        {
            lock (client.jobs)
                client.jobs.Remove(jobId ?? "");
        }

        private static ShortResponse Error(string text)
        {
            ShortResponse response = new ShortResponse();
            response.Errors.Add(text);
            return response;
        }

        private static ShortResponse Copy(ShortResponse job)
        {
            return new ShortResponse { ExportState = job.ExportState, OneJobPassword = job.OneJobPassword, OneJobPasswordLink = job.OneJobPasswordLink };
        }

        private static string NewPassword()
        {
            byte[] bytes = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }

    /// <summary>Whether a network is up: a local check, nothing is sent.</summary>
    public static class InternetConnection
    {
        public static bool IsAvaillable()
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
