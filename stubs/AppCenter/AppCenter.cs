// Stand-in for Microsoft.AppCenter (crash and usage reporting), which NuGet does not serve here.
// Only the members the program calls; they do nothing and send nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static void Start(string appSecret, params Type[] services)
		{
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params object[] attachments)
		{
		}
	}
}
