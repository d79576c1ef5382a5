// Stand-in for the maker's HMG LoggingV4 library, which no registry serves: messages go to
// System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace HMG.Core.Diagnostics.LoggingV4
{
	public sealed class Logger
	{
		private readonly string _name;

		internal Logger(string name)
		{
			_name = name;
		}

		public void Warn(Exception exception, string message)
		{
			Trace.TraceWarning("{0}: {1}{2}{3}", _name, message, Environment.NewLine, exception);
		}

		public void Error(Exception exception, string message)
		{
			Trace.TraceError("{0}: {1}{2}{3}", _name, message, Environment.NewLine, exception);
		}
	}
}
