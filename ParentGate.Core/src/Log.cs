/*
 * Writes timestamped INFO and WARN lines, in local time, to the System.Diagnostics.Trace
 * listeners.
 */
using System;
using System.Diagnostics;

namespace ParentGate.Core;

public static class Log
{
	public static void Info(string message)
	{
		Write("INFO", message);
	}

	public static void Warn(string message)
	{
		Write("WARN", message);
	}

	private static void Write(string level, string message)
	{
		Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
	}
}
