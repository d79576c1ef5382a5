// Stand-in for the maker's HMG LoggingV4 library, which no registry serves.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace HMG.Core.Diagnostics.LoggingV4
{
	public static class LogManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Logger GetCurrentClassLogger()
		{
			return new Logger(new StackFrame(1).GetMethod().DeclaringType.FullName);
		}
	}
}
