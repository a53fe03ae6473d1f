// Stand-in for the maker's logging component (Nordalix.Logger), which can't be had here.
// It writes each line to Trace and appends it to <temp>/nordalix-logs/<name>.log.
using System;
using System.Diagnostics;
using System.IO;

namespace Nordalix.Logger
{
	public interface ILogger
	{
		void Log(string message, params object[] args);
		void LogWarning(string message, params object[] args);
		void LogError(string message, params object[] args);
	}

	public interface ILoggerFactory
	{
		ILogger CreateLogger(string category, string name);
		void DisableUsageFeedback();
	}

	public class LoggerFactoryClass : ILoggerFactory
	{
		public static bool UsageFeedbackDisabled { get; private set; }

		public ILogger CreateLogger(string category, string name) => new FileLogger(category, name);

		public void DisableUsageFeedback() => UsageFeedbackDisabled = true;
	}

	public static class LoggerHelper
	{
		public static void HookDomainUnhandledExceptionLogging()
		{
			var logger = new FileLogger("General", "unhandled");
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => logger.LogError("Unhandled exception: {0}", e.ExceptionObject);
		}
	}

	class FileLogger : ILogger
	{
		private static readonly object _sync = new object();
		private readonly string _category;

		public string FileName { get; }

		public FileLogger(string category, string name)
		{
			_category = category;
			FileName = Path.Combine(Path.GetTempPath(), "nordalix-logs", name + ".log");
		}

		public void Log(string message, params object[] args) => Write("INFO", message, args);
		public void LogWarning(string message, params object[] args) => Write("WARNING", message, args);
		public void LogError(string message, params object[] args) => Write("ERROR", message, args);

		private void Write(string level, string message, object[] args)
		{
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{_category}] {(args == null || args.Length == 0 ? message : string.Format(message, args))}";
			Trace.WriteLine(line);
			try
			{
				lock (_sync)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(FileName));
					System.IO.File.AppendAllText(FileName, line + Environment.NewLine);
				}
			}
			catch (IOException error)
			{
				Trace.WriteLine($"Failed to write log file {FileName}: {error.Message}");
			}
		}
	}
}

namespace Nordalix.Logger.Extensions
{
	public static class LoggerExtensions
	{
		public static void LogException(this ILogger logger, Exception e, string message, params object[] args)
		{
			var text = args == null || args.Length == 0 ? message : string.Format(message, args);
			logger.LogError("{0}", (string.IsNullOrEmpty(text) ? "" : text + Environment.NewLine) + e);
		}
	}
}
