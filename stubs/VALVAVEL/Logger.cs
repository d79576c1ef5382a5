// Stand-in for the maker's VALVAVEL LoggingV4 library, which no registry serves: messages go to
// System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace VALVAVEL.Core.Diagnostics.LoggingV4
{
	public sealed class Logger
	{
		private readonly string _name;

		internal Logger(string name)
		{
			_name = name;
		}

		public void Warn(Category category, Exception exception, string message)
		{
			Trace.TraceWarning("{0} [{1}]: {2}{3}{4}", _name, category, message, Environment.NewLine, exception);
		}
	}
}
