/*
 * Turns diagnostic logging on while any source asks for it: the startup flag, either of two file
 * flags, or a polled callback. Callbacks must be set before Start, which reads the driver version,
 * starts the file flags and polls alsoOn only when it is assigned. Every change goes through
 * setDebugging, which starts the logger when switching on and then raises onChanged.
 * SOLNOTECHomeVersion asks the control system for its firmware version and caches the first
 * version it parses.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string, Exception> onException;
		public Action<string> onConsole;
		public Func<bool> alsoOn;
		private bool _isOn = false;
		private SOLNOTECLogger _logger = new SOLNOTECLogger();
		private string m_driverVersion = "x.x.*";
		private readonly Assembly driverAssembly;
		private readonly string displayName;
		private readonly bool _startOn;
		private SOLNOTECFileFlag enableTrap;
		private SOLNOTECFileFlag debugTrap;
		private SOLNOTECPolling alsoTrap;
		private bool alsoEnabled = false;
		private bool disposed = false;
		private object m_lock = new object();

		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			driverAssembly = assembly;
			displayName = module;
			_startOn = atStart;
			_isOn = atStart;

			// With atStart the logger starts here, before Start is called.
			if (isOn) startDisplay();
		}
		public SOLNOTECLogger Logger 
		{
			get
			{
				return _logger;
			}
		}
		private void setLogger(SOLNOTECLogger value)
		{
			_logger = value;
		}
		public bool isOn 
		{
			get
			{
				return _isOn;
			}
		}
		private void setIsOn(bool value)
		{
			_isOn = value;
		}
		public string driverVersion 
		{ 
			get
			{
				return m_driverVersion;
			} 
		}
		private void setDriverVersion(string value)
		{
			m_driverVersion = value;
		}
		public void Dispose()
		{

			onConsole?.Invoke("Driver.Dispose » invoked");

			disposed = true;

			// Shut down file handle watcher
			alsoTrap?.Dispose();
			enableTrap?.Dispose();
			debugTrap?.Dispose();

			Logger?.Stop();

		}
		public void Start()
		{
			// Setup and start watching for debugging
			string driverName = this.driverAssembly.GetName().Name;

			// Use helper class to stay consistent between modules
			setDriverVersion(SOLNOTECLicenseFiles.driverVersion(this.driverAssembly));

			if (driverVersion == string.Empty)
			{
				setDriverVersion("x.x.*");
			}

			onConsole?.Invoke("SOLNOTECDebugSwitch.Start » assembly=" + driverName);

			if (_startOn) CrestronConsole.PrintLine(displayName + " » " + driverVersion + " » on at startup");

			// Both flags use the name "enabled", one scoped to the assembly name and one to
			// ".debug"; either being set turns debugging on.
			enableTrap = new SOLNOTECFileFlag("enabled", driverName);
			debugTrap = new SOLNOTECFileFlag("enabled", ".debug");

			var sentries = new SOLNOTECFileFlag[]
			{
				enableTrap,
				debugTrap
			};

			foreach (var sentry in sentries)
			{
				sentry.onException = this.raiseException;
				sentry.onChanged = this.setDebugging;
				sentry.Start();
			}

			// Without alsoOn no polling is set up.
			if (this.alsoOn is null) return;

			this.alsoTrap = new SOLNOTECPolling();
			this.alsoTrap.lowPriority = false;
			this.alsoTrap.onException = this.reportException;
			this.alsoTrap.onTimedout = delegate ()
			{
				evaluateDebug();
			};
			// Re-evaluates alsoOn on each timeout and once right away.
			this.alsoTrap.Start(30);

			evaluateDebug();
		}

		private void evaluateDebug()
		{
			if (disposed) return;

			// A throwing callback counts as false.
			bool alsoEnable = false;

			// Evaluate the overriding function
			try
			{
				alsoEnable = alsoOn?.Invoke() ?? false;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECDeviceDriver.isDebugOn » error invoking callback function", ex);
			}

			// Skip over if no change in the overriding function state since the last evaluation
			if (alsoEnable == this.alsoEnabled) return;

			// Cache the last result to debug the next state change event
			this.alsoEnabled = alsoEnable;

			// Evaluate the global debug state
			setDebugging();
		}
		public void Log(string message)
		{
			Logger.Log(message);
		}
		private void setDebugging()
		{
			onConsole?.Invoke("SOLNOTECDeviceDriver.isDebugOn » invoked");

			// Set own debug mode and show status
			if (disposed) return;

			bool debug;

			lock (m_lock)
			{
				// The startup flag keeps debugging on permanently.
				debug = _startOn || alsoEnabled
				|| (enableTrap?.isSet ?? false) || (debugTrap?.isSet ?? false);

				// Check if target state
				if (debug == isOn) return;

				// Only a real change is printed and stored, and onChanged is raised after the lock
				// is released.
				CrestronConsole.PrintLine(displayName + " » " + driverVersion + " » set debugging " + (debug ? "on" : "off"));
				setIsOn(debug);

				// Switching off does not stop the logger; only Dispose does.
				if (debug) startDisplay();
			}

			onChanged?.Invoke(debug);

		}
		private void startDisplay()
		{
			Logger.Start();

			// An existing display handler is kept.
			if (Logger.displayMessage == null)
				Logger.displayMessage = logMessage;
		}
		private void raiseException(string title, Exception ex)
		{
			onException?.Invoke(title, ex);
		}
		private void setDebugging(bool debug)
		{
			// The flag's own value is ignored and every source is evaluated again.
			setDebugging();
		}
		private void reportException(string title, Exception ex)
		{
			onException?.Invoke(title, ex);
		}
		private void logMessage(string message)
		{
			// Show on the Crestron console
			CrestronConsole.PrintLine(displayName + " » " + message);
		}
	}

	public static class SOLNOTECHomeVersion
	{
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;
		/// <summary>
		/// Automate UI version information gathering
		/// </summary>
		private static int uiMajorRev = 0;
		private static int uiMinorRev = 0;
		private static readonly object m_lock = new object();
		private static string m_uiVersion = "";
		private static int uiVersionRequested = 0;
		private static int uiVersionWhen = 0;

		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version » invoked");

			lock (m_lock)
			{
				uiVectors();
				return m_uiVersion;
			}
		}
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke(String.Format("SOLNOTECHomeVersion.withAtLeast » with at least {0}.{1}", major, minor));

			lock (m_lock)
			{
				// Validate
				uiVectors();

				// An unknown version returns the caller's unknown value.
				if (m_uiVersion == "") return unknown;

				// Compares major first, then minor. With 2.8 installed, atLeast(2, 5) is true and
				// atLeast(3, 0) is false.
				return uiMajorRev > major || (uiMajorRev == major && uiMinorRev >= minor);
			}
		}
		private static void uiVectors()
		{
			if (m_uiVersion != "") return;

			// The first three attempts run on every call; after that, at most one attempt runs per
			// 60 seconds of tick count.
			if (uiVersionRequested >= 3 && Environment.TickCount - uiVersionWhen < 60000) return;

			uiVersionRequested++;
			uiVersionWhen = Environment.TickCount;

			onConsole?.Invoke("SOLNOTECHomeVersion.uiVersionVectors » Requested version information (" + uiVersionRequested + ")");

			try
			{
				String reply = "";
				// The reply is parsed whether or not the command reports success.
				bool success = CrestronConsole.SendControlSystemCommand("sh ver", ref reply);
				var match = parseFirmwareVersion(reply);
				onConsole?.Invoke("SOLNOTECHomeVersion.uiVersionVectors » Found software version: " + success + " and match: " + match.Success);

				if (!match.Success) return;

				// The version string is set last because a non-empty string marks the cache as
				// filled.
				uiMajorRev = int.Parse(match.Groups[2].Value);
				uiMinorRev = int.Parse(match.Groups[3].Value);
				// Set the comparison last
				m_uiVersion = match.Groups[1].Value;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECDeviceDriver.uiVersionVectors » Error determining version; Exception encountered " + ex.Message, ex);
			}
		}

		private static System.Text.RegularExpressions.Match parseFirmwareVersion(String reply)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.uiVersionVectorsParse » invoked");

			System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Match.Empty;
			// Tries each label in turn and returns the first match, or an empty match when none
			// fits.
			var prefixes = new string[] { "Software Version:", "Firmware version:" };

			foreach (var prefix in prefixes)
			{
				// Support major.minor , major.minor.build[suffix] and major.minor.build.revision version values
				match = System.Text.RegularExpressions.Regex.Match(reply ?? string.Empty, System.Text.RegularExpressions.Regex.Escape(prefix) + @"\s*((\d{1,4})\.(\d{1,4})\.*\d*\.*\d*[^\r\n]*)");
				if (match.Success) break;
			}

			return match;
		}
	}
}
