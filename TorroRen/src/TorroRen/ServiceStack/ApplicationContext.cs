/*
 * Reads command-line arguments from Client.Args and answers lookups for named options. The static
 * constructor parses them once to set the crashed flag. Each string or boolean lookup parses the
 * arguments only on the first request for that name and caches the result per name, so later calls
 * return the cached value.
 */
using System;
using Mono.Options;
using System.Collections.Generic;

namespace TorroRen.ServiceStack
{
	public static class ApplicationContext
	{
		public static readonly DateTime Started = DateTime.Now;
		private static string[] args;
		private static Dictionary<string, string> stringArguments;
		private static Dictionary<string, bool> boolArguments;
		private static bool restartedAfterCrash;
		
		internal static bool RestartedAfterCrash { get { return restartedAfterCrash; } }
		
		static ApplicationContext()
		{
			// Client.Args may be null, so an empty array lets every later parse run with nothing
			// to match.
			args = Client.Args ?? new string[0];
			stringArguments = new Dictionary<string, string>();
			boolArguments = new Dictionary<string, bool>();
			restartedAfterCrash = false;
			
			//Parse the known arguments known to application starup.
			new OptionSet()
				.Add("crashed", z => { restartedAfterCrash = true; })
				.Parse(args);			
		}
		
		public static bool GetArgumentString(string name, out string value)
		{
			// If the name has a trailing character that TorroRen.ServiceStack doesn't expect
			// or handle, trim it
			name = name.TrimEnd('=', ':');
			
			if (!stringArguments.ContainsKey(name))
			{
				var argValue = string.Empty;

				var options = new OptionSet()
					.Add(name + "=", v => { argValue = v; });

				try
				{
					options.Parse(args);
				}
				catch (OptionException)
				{

				}

				// The result is cached even when empty, so an absent or unparseable option is not
				// parsed again.
				stringArguments[name] = argValue;
			}
			
			value = stringArguments[name];
			// An absent option and one given an empty value both return false.
			return !string.IsNullOrEmpty(value);
		}
		
		public static void GetArgumentBool(string name, out bool value)
		{
			if (!boolArguments.ContainsKey(name))
			{
				var argValue = false;
				new OptionSet()
					.Add(name, v => { argValue = true; })
					.Parse(args);

				value = argValue;
				boolArguments[name] = value;
			}
			else
			{
				value = boolArguments[name];
			}
		}
	}
}
