/******************************************************************************

utilities.cs - the configuration file, the local log and the timer of a Component

****************************************************************************/

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Qualevex.Utilities
{
	/// <summary>
	/// A text file of "NAME = value" lines; every other line is kept and written back unchanged.
	/// </summary>
	public class ConfigurationFile
	{
		/// <summary>
		/// load returns CFG_SUCCESS or CFG_READ_FAILED; reload and save return CFG_NO_FILE until a
		/// load has succeeded; save_as returns CFG_FILE_EXISTS or CFG_WRITE_FAILED.
		/// </summary>
		public enum Error_code { CFG_SUCCESS, CFG_NO_FILE, CFG_READ_FAILED, CFG_FILE_EXISTS, CFG_WRITE_FAILED }

		private string _path = null;	// the file last loaded
		private List<string> _lines = new List<string>();

		public Error_code load(string path)
		{
			try
			{
				_lines = new List<string>(File.ReadAllLines(path));
			}
			catch
			{
				return Error_code.CFG_READ_FAILED;
			}
			// This is set only after the read succeeds, so a failed load keeps both the earlier
			// lines and the earlier path. The path is stored in full form, so a later change of
			// working directory does not move reload or save.
			_path = Path.GetFullPath(path);
			return Error_code.CFG_SUCCESS;
		}

		public Error_code reload()
		{
			return _path == null ? Error_code.CFG_NO_FILE : load(_path);
		}

		public Error_code save()
		{
			return _path == null ? Error_code.CFG_NO_FILE : save_as(_path, true);
		}

		public Error_code save_as(string path, bool overwrite)
		{
			// With overwrite false, an existing file is left untouched and nothing is written.
			if (!overwrite && File.Exists(path))
				return Error_code.CFG_FILE_EXISTS;
			try
			{
				File.WriteAllLines(path, _lines);
			}
			catch
			{
				return Error_code.CFG_WRITE_FAILED;
			}
			return Error_code.CFG_SUCCESS;
		}

		// The index of the line that sets name, or -1.
		private int find(string name)
		{
			// Lines whose first non-blank character is # are skipped. The name is compared,
			// case-sensitively, with the trimmed text before the first '='. Only the first match
			// counts, so later duplicates are neither read nor edited. For example, "  N = 3"
			// matches N, but "# N = 9" does not.
			return _lines.FindIndex(l => !l.TrimStart().StartsWith("#") && l.Contains('=')
				&& l.Substring(0, l.IndexOf('=')).Trim() == name);
		}

		public bool GetConfigVal(string name, ref string s)
		{
			int i = find(name);
			if (i < 0)
				return false;
			// The value is everything after the first '=', trimmed, so "S =  text " gives "text"
			// and "A = b=c" gives "b=c".
			s = _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
			return true;
		}

		public bool GetConfigVal(string name, ref int I)
		{
			return parse(name, ref I);
		}

		public bool GetConfigVal(string name, ref double D)
		{
			return parse(name, ref D);
		}

		/// <summary>
		/// On a missing name or a failed parse, value is left unchanged, so the caller's prior
		/// value survives. The invariant culture reads "0.5" the same under any current culture.
		/// </summary>
		private bool parse<T>(string name, ref T value) where T : IParsable<T>
		{
			string s = null;
			T v;
			if (!GetConfigVal(name, ref s) || !T.TryParse(s, CultureInfo.InvariantCulture, out v))
				return false;
			value = v;
			return true;
		}

		public void GetConfigValDefault(string name, ref int I, int def)
		{
			if (!GetConfigVal(name, ref I))
				I = def;
		}

		public bool EditConfigVal(string name, int I)
		{
			return edit(name, I.ToString(CultureInfo.InvariantCulture));
		}

		public bool EditConfigVal(string name, double D)
		{
			return edit(name, D.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The whole first matching line is replaced. Unknown names are appended at the end.
		/// Changes stay in memory until save or save_as.
		/// </summary>
		private bool edit(string name, string value)
		{
			int i = find(name);
			if (i < 0)
				_lines.Add(name + " = " + value);
			else
				_lines[i] = name + " = " + value;
			return true;
		}

		public string GetCfgDirPath()
		{
			// Returns an empty string until a load succeeds.
			return _path == null ? "" : Path.GetDirectoryName(_path);
		}
	}

	/// <summary>
	/// The local log: one time-stamped line a message, appended to the file at logPath.
	/// </summary>
	public class Syslog
	{
		private string _path;

		public Syslog(string logPath)
		{
			_path = logPath;
		}

		public void Write(string msg, ref string logtag, int length)
		{
			// logtag receives the stamped line. length must not exceed msg.Length, or Substring
			// throws; a length of 0 gives only the time stamp.
			logtag = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture) + msg.Substring(0, length);
			// Each call opens the file, appends and closes it, creating the file if it is missing.
			File.AppendAllText(_path, logtag + Environment.NewLine);
		}
	}

	public class Timer
	{
		private Stopwatch _watch = new Stopwatch();

		public void Start()
		{
			_watch.Start();
		}

		// seconds since Start()
		public double Elapsed()
		{
			// Returns 0 if Start has not been called.
			return _watch.Elapsed.TotalSeconds;
		}
	}
}
