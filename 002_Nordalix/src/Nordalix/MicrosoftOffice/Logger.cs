/*
 * Wraps a Lime logger made by the application's LoggerFactory under "General"/"MicrosoftOffice"
 * and forwards messages, warnings and exceptions to it. A process-wide default instance can be set
 * only once through SetDefaultLogger and is cleared by RemoveDefaultLogger; OfficeException logs
 * to it whenever it is set.
 */
using System;
using System.Threading;
using Lime;
using Nordalix.Logger;
using Nordalix.Logger.Extensions;

namespace Nordalix.MicrosoftOffice
{
	internal class Logger
	{
		private static readonly string _sAsmName = typeof(Logger).Assembly.GetName().Name;

		private static readonly string _sLine = Environment.NewLine + new string('-', 80) + Environment.NewLine;

		private readonly ILogger _mLimeLogger;

		private readonly string _mLogName;

		private static Logger _sDefaultLogger;

		public Logger(Application application, string name = null)
		{
			// The assembly name followed by the given name, or by "default" when the name is null.
			_mLogName = _sAsmName + (name ?? "default");

			_mLimeLogger = ((ILoggerFactory) application.LoggerFactory).CreateLogger("General", "MicrosoftOffice");
		}

		public void Log(Exception e)
		{
			Log(e, String.Empty);
		}

		public void Log(Exception e, string message, params object[] args)
		{
			_mLimeLogger.LogException(e, message, args);
		}

		private static string _FormatMessage(Exception e)
		{
			// Joins the messages down the inner-exception chain, putting a line of 80 dashes
			// between each level.
			return e?.Message + (e?.InnerException == null ? "" : _sLine + _FormatMessage(e.InnerException));
		}

		public void Log(string message, params object[] args)
		{
			_mLimeLogger.Log(message, args);
		}

		public void LogWarning(string message, params object[] args)
		{
			_mLimeLogger.LogWarning(message, args);
		}

		public void HookDomain()
		{
			LoggerHelper.HookDomainUnhandledExceptionLogging();
		}

		public static Logger Default => _sDefaultLogger;

		public static void SetDefaultLogger(Logger instance)
		{
			// Stores the instance only if none is set. A second call throws even when it passes
			// the same instance.
			if (Interlocked.CompareExchange(ref _sDefaultLogger, instance, null) != null)
			{
				throw new OfficeException("Invalid Operation: default logger already set");
			}
		}

		public static void RemoveDefaultLogger()
		{
			// Clearing the default allows SetDefaultLogger to succeed again.
			Interlocked.Exchange(ref _sDefaultLogger, null);
		}
	}
}
