/******************************************************************************

configuration.cs - the rules of ConfigurationFile

****************************************************************************/

using System.Globalization;
using System.IO;

using Qualevex.Utilities;
using Xunit;

public class Configuration
{
	/// <summary>
	/// Each call makes a new temporary folder, so tests never share a file.
	/// </summary>
	private static string write(string text)
	{
		string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.cfg");
		File.WriteAllText(path, text);
		return path;
	}

	[Fact]
	public void values_are_read_from_name_lines_in_the_invariant_culture()
	{
		CultureInfo culture = CultureInfo.CurrentCulture;
		// de-DE writes decimals with a comma, so "0.5" parses as 0.5 only if parsing uses the
		// invariant culture.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		ConfigurationFile f = new ConfigurationFile();
		// The commented "# N = 9" comes before "N = 3" to show that comment lines are skipped.
		Assert.Equal(ConfigurationFile.Error_code.CFG_SUCCESS, f.load(write("# N = 9\nN = 3\nD = 0.5\nBAD = 1x\nS =  text \n")));
		int n = 0, kept = 7;
		double d = 0;
		string s = null;
		Assert.True(f.GetConfigVal("N", ref n) && f.GetConfigVal("D", ref d) && f.GetConfigVal("S", ref s));
		Assert.Equal((3, 0.5, "text"), (n, d, s));
		// Both lookups must fail, and neither may change kept.
		Assert.False(f.GetConfigVal("BAD", ref kept) || f.GetConfigVal("MISSING", ref kept));
		Assert.Equal(7, kept);
		f.GetConfigValDefault("BAD", ref kept, 9);
		Assert.Equal(9, kept);
		CultureInfo.CurrentCulture = culture;
	}

	[Fact]
	public void edits_are_written_back_beside_the_other_lines()
	{
		string path = write("# comment\n\nN = 3\n");
		ConfigurationFile f = new ConfigurationFile();
		Assert.Equal(ConfigurationFile.Error_code.CFG_NO_FILE, f.reload());
		Assert.Equal(ConfigurationFile.Error_code.CFG_NO_FILE, f.save());
		f.load(path);
		Assert.True(f.EditConfigVal("N", 4) && f.EditConfigVal("D", 0.25));
		Assert.Equal(ConfigurationFile.Error_code.CFG_SUCCESS, f.save());
		// The comment and the blank line stay in place, N is rewritten where it stood, and the new
		// D is appended.
		Assert.Equal("# comment\n\nN = 4\nD = 0.25\n", File.ReadAllText(path));
		Assert.Equal(ConfigurationFile.Error_code.CFG_FILE_EXISTS, f.save_as(path, false));
	}
}
