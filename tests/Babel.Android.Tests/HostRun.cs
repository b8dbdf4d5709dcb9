using System.Diagnostics;

// Host runs play in real time: one at a time keeps their timing.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Babel.Android.Tests;

/// <summary>
/// Runs the start (stubs/Host) in its own process on a data folder, as the README's start command
/// does, feeds it commands and returns the screen printed after the start and after each command.
/// Each run has the app's statics (database, preferences, services) to itself.
/// </summary>
public sealed class HostRun
{
    public string Data { get; } = Directory.CreateTempSubdirectory("babel-test-").FullName;

    /// <summary>The storage permission, then the scan of the folders to scan, from the empty home list.</summary>
    public static readonly string[] Scan =
        { "back", "tap home_empty_scan_button", "tap permission_give", "allow", "back", "tap home_empty_scan_button", "wait 2000" };

    /// <summary>The app log (standard error) of the last run.</summary>
    public string Log { get; private set; } = "";

    /// <summary>Before the start: the app's preferences hold the folder to scan and these entries (",\"Name\":[\"type\",value]...").</summary>
    public void Preferences(string scanFolder, string entries = "")
    {
        var prefs = Directory.CreateDirectory(Path.Combine(Data, "shared_prefs")).FullName;
        File.WriteAllText(Path.Combine(prefs, "com.babel.android.PreferencesManager.SHARED_PREFERENCES_FILE_KEY.json"),
            $"{{\"ScanOnStartup\":[\"string\",\"[\\\"{scanFolder}\\\"]\"]{entries}}}");
    }

    public List<string> Run(params string[] commands)
    {
        var host = Path.Combine(AppContext.BaseDirectory, "Babel.Host.dll");
        var info = new ProcessStartInfo("dotnet", $"\"{host}\" --data \"{Data}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        foreach (var command in commands)
            process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("quit");
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000))
            process.Kill();
        Log = error.Result;
        var screens = output.Split("\n> ").ToList();
        Assert.True(screens.Count == commands.Length + 1, $"host output:\n{output}\nerrors:\n{error.Result}");
        return screens;
    }
}
