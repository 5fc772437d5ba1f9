/*
 * Sends crash reports to a remote endpoint as a form POST, one background task per report, up to a
 * cap kept in a static per-session counter. SendCrashReport raises the counter and returns at once
 * past the cap. Otherwise it builds the request on the thread pool from plain fields for level and
 * version, a CrashDetails JSON with exception texts and the caller's extra data, and a SystemInfo
 * JSON of environment values. Errors while building or starting the request are swallowed, so
 * callers see no failure from reporting.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace Google_Maps_Scraper_PRO.Common
{
    public static class APICrashReporter
    {
        /// <summary>
        /// Calls past this count are dropped for the rest of the process, since this class only
        /// ever increases the static counter below.
        /// </summary>
        public const int MaxCrashReportsPerSession = 15;
        public static int TotalSentCrashReportsPerSession = 0;

        public static void SendCrashReport(string ReportLevel, string AppVersion, Exception thrownException, string AdditionalData)
        {
            // The counter rises before the check, so calls 1 to 15 go ahead and the 16th and later
            // return; a call whose send later fails still counts.
            TotalSentCrashReportsPerSession += 1;
            if(TotalSentCrashReportsPerSession > MaxCrashReportsPerSession)
            {
                return;
            }

            try
            {
                // Runs on the thread pool so the caller is not held up by building the request or
                // by the network.
                Task.Run(() =>
                {
                    
                    try
                    {
                        RestClient restClient = new RestClient("https://vendor.example/app-api/api.php");
                        RestRequest restRequest = new RestRequest();
                        restRequest.Method = Method.Post;
                        restRequest.AddParameter("action", "add-crash-report", ParameterType.GetOrPost, true);
                        restRequest.AddParameter("KeyId", -1, ParameterType.GetOrPost, true);
                        restRequest.AddParameter("AppName", "Google Maps Scraper PRO Plus", ParameterType.GetOrPost, true);
                        restRequest.AddParameter("CrashLevel", ReportLevel, ParameterType.GetOrPost, true);
                        restRequest.AddParameter("AppVersion", AppVersion, ParameterType.GetOrPost, true);
                        Dictionary<string, object> CrashDetails = new Dictionary<string, object>();

                        Dictionary<string, string> CrashExceptionData = new Dictionary<string, string>();
                        // With no exception, ThrownException is still sent, as an empty JSON
                        // object.
                        if (thrownException != null)
                        {
                            CrashExceptionData.Add("ExceptionText", thrownException.ToString());
                            CrashExceptionData.Add("ExceptionStackTrace", thrownException.StackTrace);
                            if (thrownException.InnerException != null)
                            {
                                CrashExceptionData.Add("InnerExceptionText", thrownException.InnerException.ToString());
                                CrashExceptionData.Add("InnerExceptionStackTrace", thrownException.InnerException.StackTrace);
                            }
                        }

                        CrashDetails.Add("ThrownException", CrashExceptionData);
                        CrashDetails.Add("AdditionalInformation", AdditionalData);
                        string CrashDetailsJSON = JsonConvert.SerializeObject(CrashDetails);
                        restRequest.AddParameter("CrashDetails", CrashDetailsJSON, ParameterType.GetOrPost, true);

                        Dictionary<string, string> SystemInfo = new Dictionary<string, string>();
                        SystemInfo.Add("OS version", Environment.OSVersion.VersionString);
                        SystemInfo.Add("OS directory", Environment.SystemDirectory);
                        SystemInfo.Add("WorkingSet size", Environment.WorkingSet.ToString());
                        SystemInfo.Add("CPU cores", Environment.ProcessorCount.ToString());
                        SystemInfo.Add("Current directory", Environment.CurrentDirectory);
                        SystemInfo.Add("Is x64 architecture used", Environment.Is64BitOperatingSystem ? "yes" : "no");
                        // Resolves the host name through DNS and yields an empty string when no
                        // IPv4 address is found; if it throws, the catch below drops the whole
                        // report.
                        SystemInfo.Add("Local IP", CommonController.GetLocalIPAddress());

                        string SystemInfoJSON = JsonConvert.SerializeObject(SystemInfo);
                        restRequest.AddParameter("SystemInfo", SystemInfoJSON, ParameterType.GetOrPost, true);

                        // The post is started without being awaited, so the task ends here and the
                        // response is never read.
                        restClient.ExecutePostAsync(restRequest);
                    }
                    catch(Exception)
                    {

                    }
                });
            }
            catch (Exception)
            {

            }
        }
    }
}
