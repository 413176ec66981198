/*
 * Base class for the command-line utilities. The constructor parses the "name=value;..."
 * configuration, installs a console monitor at the given reporting level and builds the
 * ComponentManager. RunTest then runs the subclass's RunUtil and disposes the manager afterwards.
 * The config getters read the parsed options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal abstract class RecordLinkingUtilBase
	{
		protected ComponentManager componentManager;
		protected string ReportingLevelString;
		protected Dictionary<string,string> options = new Dictionary<string,string>();

		public RecordLinkingUtilBase(string config, string reportingLevelString)
		{
			foreach(string pair in config.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
			{
				// Splitting on the first '=' only lets a value contain '='. Pairs without an '='
				// are ignored, and a repeated name keeps its last value.
				string[] nameValue = pair.Split(new char[] {'='}, 2);
				if(nameValue.Length == 2) options[nameValue[0].Trim()] = nameValue[1].Trim();
			}
			ReportingLevelString = reportingLevelString;
			// Enum.Parse throws on an unknown level name, so the command fails before any work is
			// done.
			Monitor.Handler = new WriterMonitorHandler(Console.Out, (ReportingLevel) Enum.Parse(typeof(ReportingLevel), ReportingLevelString));
			string environment = GetConfigString("environment", null);
			// Without a "config" option the manager is loaded from the fixed default path; an
			// explicitly empty value builds a default ComponentManager instead.
			string configPath = GetConfigString("config", @"c:\temp\config.xml");
			if(configPath != null && configPath.Length > 0)
			{
				using(FileStream stream = File.Open(configPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				using(TextReader reader = new StreamReader(stream))
				{
					componentManager = new ComponentManager(reader, environment);
				}
			}
			else
			{
				componentManager = new ComponentManager();
			}
		}

		public void RunTest()
		{
			using(componentManager)
			{
				RunUtil();
			}
			componentManager = null;
		}
		
		protected abstract void RunUtil();

		protected string GetConfigString(string name)
		{
			string val = GetConfigString(name, null);
			if(val == null)
				throw new Exception(ProjectStrings.MissingRequiredConfigurationParameter + name);
			return val;
		}

		protected string GetConfigString(string name, string defaultValue)
		{
			string val;
			if(!options.TryGetValue(name, out val)) val = defaultValue;
			return val;
		}

		protected bool GetConfigBool(string name, bool defaultValue)
		{
			string val;
			if(!options.TryGetValue(name, out val)) return defaultValue;
			return bool.Parse(val);
		}

		protected int GetConfigInt(string name, int defaultValue)
		{
			string val = GetConfigString(name, null);
			if(val == null) return defaultValue;
			return int.Parse(val);
		}

		public static TimeSpan PrintTime(string description, DateTime startTime, int commandCount)
		{
			TimeSpan elapsed = DateTime.Now.Subtract(startTime);
			// For 2.5 seconds over 10 commands this prints "00:02.500 - 250.00 ms/req, 10
			// commands".
			Console.WriteLine("{0} Time: {1,2:00}:{2,2:00}.{3,3:000} - {4:n2} ms/req, {5} commands", description, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds, elapsed.TotalMilliseconds/commandCount, commandCount);
			return elapsed;
		}
	}
}
