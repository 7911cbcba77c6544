// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes (a telemetry service): the calls the
// app makes, kept valid and doing nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services) { }

        public static void SetUserId(string userId) { }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) { }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation { DontSend, Send, AlwaysSend }

    public static class Crashes
    {
        public static void NotifyUserConfirmation(UserConfirmation confirmation) { }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) { }
    }
}
