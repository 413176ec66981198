using System;
using System.IO;

namespace RecordLinkingFramework.Tests
{
	/// <summary>
	/// The README's samples, with their table paths made absolute for the test run, and Main run on them.
	/// </summary>
	internal static class Samples
	{
		public static readonly string Folder = FindSamples();

		public static string Path(string name)
		{
			return System.IO.Path.Combine(Folder, name);
		}

		// samples/memory.xml with its relative table paths pointed at the test output, and the engine switched if asked.
		public static string MemoryConfig(string engineClass = "ProbabilisticComparisonEngine")
		{
			return Config("memory.xml", "class='ProbabilisticComparisonEngine'", "class='" + engineClass + "'");
		}

		// A sample configuration with its relative table paths pointed at the test output and the given (old, new) replacements.
		public static string Config(string sample, params string[] replacements)
		{
			// These must match the sample's attribute text exactly, quotes included, or the paths
			// stay relative.
			string text = File.ReadAllText(Path(sample))
				.Replace("value='WeightTables'", "value='" + System.IO.Path.Combine(AppContext.BaseDirectory, "WeightTables") + "'")
				.Replace("name='tableDirectory' value='.'", "name='tableDirectory' value='" + AppContext.BaseDirectory + "'");
			// Replacements come in (old, new) pairs; an odd count throws at i + 1.
			for (int i = 0; i < replacements.Length; i += 2)
			{
				text = text.Replace(replacements[i], replacements[i + 1]);
			}
			return WriteTemp(sample, text);
		}

		public static string WriteTemp(string name, string text)
		{
			// The GUID keeps files from different calls and runs apart.
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rlf-tests-" + Guid.NewGuid().ToString("N") + "-" + name);
			File.WriteAllText(path, text);
			return path;
		}

		// Runs the program's Main and returns its exit code and all that it printed.
		public static int Run(out string output, params string[] args)
		{
			TextWriter oldOut = Console.Out;
			TextWriter oldError = Console.Error;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			// One writer for both streams keeps errors in order with the other output.
			Console.SetError(writer);
			try
			{
				return RecordLinkingUtil.Main(args);
			}
			finally
			{
				Console.SetOut(oldOut);
				Console.SetError(oldError);
				// Cleared so that a handler set during one run does not reach later tests.
				Monitor.Handler = null;
				output = writer.ToString();
			}
		}

		// The score that ComparePerson printed for a pair.
		public static int Score(string output, string pair)
		{
			// A missing pair leaves the group empty, and int.Parse then throws.
			return int.Parse(System.Text.RegularExpressions.Regex.Match(output, System.Text.RegularExpressions.Regex.Escape(pair) + " = (-?\\d+)").Groups[1].Value);
		}

		private static string FindSamples()
		{
			// Searches upward from the output directory and throws if no ancestor has a samples
			// folder.
			for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			{
				if (Directory.Exists(System.IO.Path.Combine(dir.FullName, "samples")))
				{
					return System.IO.Path.Combine(dir.FullName, "samples");
				}
			}
			throw new DirectoryNotFoundException("samples");
		}
	}
}
