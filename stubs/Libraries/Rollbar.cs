// Stand-in for RollbarDotNet, an outside error-reporting library that no registry here serves.
// A reporting service is not rebuilt: each report is written to Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace RollbarDotNet
{
    public enum ErrorLevel
    {
        Error
    }

    public static class Rollbar
    {
        public static void Report(Exception exception, ErrorLevel level = ErrorLevel.Error, IDictionary<string, object> custom = null)
        {
            Report(exception.ToString(), level, custom);
        }

        public static void Report(string message, ErrorLevel level, IDictionary<string, object> custom = null)
        {
            Trace.WriteLine(string.Format("Rollbar {0}: {1} {2}", level, message, JsonConvert.SerializeObject(custom)));
        }
    }
}
