/*
 * Checks whether a URL is reachable with a blocking HEAD request that gives up after five seconds.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace VRC.PackageManagement.FSM
{
    public partial class StateManager
    {
        /// <summary>
        /// True when the URL answers with success, false on any failure.
        /// </summary>
        public static bool RemoteFileExists(string url)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    // A non-success status gives false. Timeouts, bad URLs and network errors
                    // throw and are caught below, which also gives false.
                    return Task.Run(() => client.SendAsync(request)).Result.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
