/*
 * Holds a process-wide Collecting switch, false at start, and prepares timestamped messages while
 * dropping unforced repeats.
 */
using System;
using System.Diagnostics;

namespace Brimerel.MethodEditor.Framework.Platform
{
	internal static class DebugMsg
	{
		private static bool m_collecting = GetStandardCollecting();

		// Because getting the PID is quite costly we only do once and reuse every time
		// after that
		private static int pid = GetPid();

		private static int GetPid()
		{
			try
			{
				return Process.GetCurrentProcess().Id;
			}
			catch
			{
			}
			// Returned when the process id cannot be read.
			return -1;
		}

		public static bool Collecting
		{
			get
			{
				return m_collecting;
			}
			set
			{
				m_collecting = value;
			}
		}

		private static bool GetStandardCollecting()
		{
			return false;
		}


		private static string LastMsg { get; set; }
		private static string Continue { get; set; }

		public static void Msg(string msg, bool force)
		{
			// An unforced repeat of the last message only sets Continue; the one-argument overload
			// always forces.
			if (!force && msg == LastMsg)
			{
				Continue = "...";
				return;
			}
			else
			{
				LastMsg = msg;
				DateTime now = DateTime.Now;
				if (Collecting)
				{
					try
					{
						// Example: "14:03:07.125(4242) Range.Low -> 5"; a formatting failure keeps
						// the plain message.
						msg = string.Format("{0}({1}) {2}", now.ToString("HH':'mm':'ss.fff"), pid, msg);
					}
					catch { }
				}
				Continue = null;
			}
		}

		public static void Msg(string msg)
		{
			Msg(msg, true);
		}
	}
}
