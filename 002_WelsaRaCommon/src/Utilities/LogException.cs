using System;
using System.Text;
using System.Diagnostics;
using Affirma.ThreeSharp;

namespace WelsaRa.Common.Utilities
{
    public class LogException
    {
#if DEV 
        public static bool s_useEventLog = false;
#else
        public static bool s_useEventLog = true;
#endif 

        public static void Log(string message, string eventLogName)
        {
            if (s_useEventLog)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    string processName = ProcessName();
                    message += String.Format("\nProcessName: {0}", processName);
                    if (message.Length > 32700)
                    {
                        message = message.Substring(0, 32700);
                    }
                    // Create the source, if it does not already exist.
                    if (!EventLog.SourceExists(eventLogName))
                    {
                        EventLog.CreateEventSource(eventLogName, "Application");
                    }

                    EventLog.WriteEntry(eventLogName, message);
                }
            }
        }

        public static void Log(Exception e, string message, string eventLogName, string additionalInfo)
        {
            if (s_useEventLog)
            {
                string logMessage = string.Empty;

                if (e.InnerException != null)
                {
                    logMessage = String.Format("{0}, {1}, {2}, {3} \n{4}\n{5}", e.InnerException, e.Message, e.InnerException, message, e.InnerException.StackTrace, additionalInfo);
                }
                else
                {
                    logMessage = String.Format("{0}, {1} \n{2}\n{3}", e.Message, message, e.StackTrace, additionalInfo);
                }

                if (!string.IsNullOrEmpty(logMessage))
                {
                    Log(logMessage, eventLogName);
                }
            }
        }

        public static void Log(Exception e, string message, string eventLogName)
        {
            if (s_useEventLog)
            {
                string logMessage = string.Empty;

                if (e.InnerException != null)
                {
                    logMessage = String.Format("{0}, {1}, {2}, {3} \n{4}", e.InnerException, e.Message, e.InnerException, message, e.InnerException.StackTrace);
                }
                else
                {
                    logMessage = String.Format("{0}, {1} \n{2}", e.Message, message, e.StackTrace);
                }

                if (!string.IsNullOrEmpty(logMessage))
                {
                    Log(logMessage, eventLogName);
                }
            }
        }

        public static void Log(ThreeSharpException e, string message, string eventLogName)
        {
            StringBuilder sb = new StringBuilder(message);

            sb.Append("Message:");
            sb.AppendLine(e.Message);

            sb.Append("StatusCode:");
            sb.AppendLine(e.StatusCode.ToString());

            sb.Append("StackTrace:");
            sb.AppendLine(e.StackTrace);

            sb.Append("RequestID:");
            sb.AppendLine(e.RequestId);

            sb.Append("ErrorCode");
            sb.AppendLine(e.ErrorCode);

            Log(sb.ToString(), eventLogName);
        }

        public static void Log(Exception e, int retries, int maxRetries, string message, string eventLogName, string additionalInfo)
        {
            if (s_useEventLog)
            {
                string logMessage = string.Empty;

                if (e is Amazon.SimpleDB.AmazonSimpleDBException) 
                {
                    Amazon.SimpleDB.AmazonSimpleDBException ae =  e as Amazon.SimpleDB.AmazonSimpleDBException;

                    if (ae.InnerException != null && ae.StackTrace != null && ae.ErrorCode != null && ae.ErrorType != null)
                    {
                        string xml = ae.XML;

                        if (retries == maxRetries)
                        {
                            logMessage = String.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, RequestState: {8} \n\nInfo: {9}\nQueryString: {10}", ae.StatusCode, ae.Message, ae.InnerException.StackTrace, ae.InnerException.Source, ae.ErrorCode, ae.ErrorType, ae.XML, ae.RequestState, message, additionalInfo, ae.SDBRequest);
                        }
                        else
                        {
                            logMessage = String.Format("{0}, {1},{2}, {3}, {4}, {5}, retry {6} of {7}, \n{8} \n\nRequest ID: {9}, RequestState {10}\n\nInfo: {11} \nQueryString: {12}", ae.StatusCode, ae.Message, ae.InnerException.StackTrace, ae.InnerException.Source, ae.ErrorCode, ae.ErrorType, retries, maxRetries, message, ae.RequestId, ae.RequestState, additionalInfo, ae.SDBRequest);
                        }
                    }
                    else
                    {
                        if (retries == maxRetries)
                        {
                            logMessage = String.Format("{0}, {1}, {2} \n{3} \n\nRequest ID: {4}, RequestState{5}\n\n Info: {6} \nQueryString: {7}", ae.StatusCode, ae.Message, message, ae.StackTrace, ae.RequestId, ae.RequestState, additionalInfo, ae.SDBRequest);
                        }
                        else
                        {
                            logMessage = String.Format("{0}, {1}, retry {2} of {3}, {4} \n{5} \n\nRequest ID: {6} RequestState: {7}\nInfo: {8} \nQueryString: {9}", ae.StatusCode, ae.Message, retries, maxRetries, message, ae.StackTrace, ae.RequestId, ae.RequestState , additionalInfo, ae.SDBRequest);
                        }
                    }
                }
                else
                {
                    if (e.InnerException != null)
                    {
                        logMessage = String.Format("{0}, {1}, {2}, {3} \n{4}\n{5}", e.InnerException, e.Message, e.InnerException, message, e.InnerException.StackTrace, additionalInfo);
                    }
                    else
                    {
                        logMessage = String.Format("{0}, {1} \n{2}\n{3}", e.Message, message, e.StackTrace, additionalInfo);
                    }
                }

                if (!string.IsNullOrEmpty(logMessage))
                {
                    Log(logMessage, eventLogName);
                }
            }
        }

        private static string ProcessName()
        {
            Process process = Process.GetCurrentProcess();
            return process.ProcessName;
        }
    }
}
