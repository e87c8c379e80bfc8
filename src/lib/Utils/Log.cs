/*
 * Times debug work: DebugTimerStart prints a message and starts a stopwatch under a new id, and
 * DebugTimerPrint takes that id, removes its stopwatch and prints the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FSpot.Utils {
	public static class Log {
		private static uint last_timer = 0;
		private static Dictionary <uint, Stopwatch> timers = new Dictionary <uint, Stopwatch> ();

		public static uint DebugTimerStart (string message)
		{
			Console.WriteLine (message);
			lock (timers) {
				timers [++last_timer] = Stopwatch.StartNew ();
				return last_timer;
			}
		}

		// Prints message with {0} filled by the time since the timer started
		public static void DebugTimerPrint (uint timer, string message)
		{
			Stopwatch watch;
			lock (timers) {
				// Each timer is removed once printed, so reusing an id or passing one never issued
				// throws KeyNotFoundException.
				watch = timers [timer];
				timers.Remove (timer);
			}
			Console.WriteLine (message, watch.Elapsed);
		}
	}
}
