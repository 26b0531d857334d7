using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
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
		var start = new ProcessStartInfo("mono", "Host.exe --data \"" + Data() + "\" " + string.Join(" ", args))
		{
			WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
			UseShellExecute = false,
			RedirectStandardOutput = true,
		};
		start.EnvironmentVariables["HOME"] = home;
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

	[Fact]
	public void BootReachesTheMainMenu()
	{
		string output = Host();
		Assert.Contains("[host] game state: Menu", output);
		Assert.Contains("[host] UI state on top: UIStateMainMenu [SWFTooltip, SWFGlobalPopup, SWFMainMenu]", output);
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
