using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Xunit;

// The host's starts, each in its own process (the game allows one client per process), with a home folder
// of its own for settings and saves; each must reach its goal and end with exit code 0.
public class StartTests
{
	static string Host(params string[] args)
	{
		return Host(Path.Combine(Path.GetTempPath(), "start-tests-" + Path.GetRandomFileName()), true, args);
	}

	static string Host(string home, bool removeHome, params string[] args)
	{
		return Host(home, removeHome, null, args);
	}

	// locale: the machine's locale (LANG) when given.
	static string Host(string home, bool removeHome, string locale, string[] args)
	{
		var start = new ProcessStartInfo("mono", "Host.exe --data \"" + Data() + "\" " + string.Join(" ", args))
		{
			WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
			UseShellExecute = false,
			RedirectStandardOutput = true,
		};
		start.EnvironmentVariables["HOME"] = home;
		if (locale != null)
		{
			start.EnvironmentVariables.Remove("LC_ALL");
			start.EnvironmentVariables.Remove("LC_MESSAGES");
			start.EnvironmentVariables["LANG"] = locale;
		}
		using (Process host = Process.Start(start))
		{
			string output = host.StandardOutput.ReadToEnd();
			host.WaitForExit();
			if (removeHome && Directory.Exists(home))
				Directory.Delete(home, true);
			Assert.True(host.ExitCode == 0, output.Substring(System.Math.Max(0, output.Length - 3000)));
			return output;
		}
	}

	static string Data([CallerFilePath] string here = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "../../data")); }

	// The first start on a Russian system: the first scene takes the system's language for the interface and clears the flag
	// that has it do so.
	[Fact]
	public void BootReachesTheMainMenuInTheSystemsLanguage()
	{
		string home = Path.Combine(Path.GetTempPath(), "start-tests-" + Path.GetRandomFileName()), persistent = Path.Combine(home, "persistent");
		string output = Host(home, false, "ru_RU.UTF-8", new[] { "--persistent", persistent });
		Assert.Contains("[host] game state: Menu", output);
		Assert.Contains("[host] UI state on top: UIStateMainMenu [SWFTooltip, SWFGlobalPopup, SWFMainMenu]", output);
		JToken settings = JObject.Parse(File.ReadAllText(Path.Combine(persistent, "UserSettings.json")))["Interface"];
		Directory.Delete(home, true);
		Assert.Equal("ru", (string)settings["Language"]);
		Assert.Equal("False", (string)settings["SetSystemLanguageAsGlobalLanguage"]);
	}

	[Fact]
	public void AutoPlayPassesTurns()
	{
		Assert.Contains("[host] turn: 2", Host("--autoplay", "2"));
	}

	[Fact]
	public void WatcherEntersTheMatchAndPassesTurns()
	{
		string output = Host("--watch", "2");
		Assert.Contains("[host] game state: Game", output);
		Assert.Contains("[host] turn: 2", output);
	}

	[Fact]
	public void SaveVersioningLoadsASaveAndPlaysIt()
	{
		// a save made by an auto-play run (its timeline, default.save, under another name)
		string home = Path.Combine(Path.GetTempPath(), "start-tests-" + Path.GetRandomFileName());
		Host(home, false, "--autoplay", "2");
		string timeline = Directory.GetFiles(home, "default.save", SearchOption.AllDirectories).Single();
		File.Copy(timeline, Path.Combine(Path.GetDirectoryName(timeline), "autoplay.save"));
		Assert.Contains("[host] turn: 2", Host(home, true, "--saves"));
	}

	[Fact]
	public void CustomRaceMatchIsEntered()
	{
		Assert.Contains("[host] game state: Game", Host("--custom-race"));
	}
}
