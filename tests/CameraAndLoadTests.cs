// Loading, settings, the camera and the debug options, run from the start: settings in the config file, typed
// commands, the screen print and log read back.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RefinedSpectating.Tests;

/// <summary>
/// Each test starts the game through GameProcess with a typed script and an optional config text.
/// It then reads back either the config file the plug-in left or the printed output, which the
/// helpers at the end split into screens and parse for vectors and field of view.
/// </summary>
public class CameraAndLoadTests
{
    // Carl (1) stands at (3,0,0) facing +z: the game's pivot is 1.5 m up, so at 1x the camera sits at z -1.3, y 1.8.
    private const string Dead = "frames 2\nkill 0\nseconds 1\n";

    [Fact]
    public void LoadWritesEveryDescribedSettingAndEnabledFalseTurnsAllOff()
    {
        // The config is read inside the using block, after WaitFor has seen the load line, so the
        // file is taken while the game still runs.
        string config;
        using (var game = new GameProcess())
        {
            game.WaitFor("Refined Spectating 2.0.1 loaded (vote key: ok).");
            // Carriage returns are stripped so the multi-line Contains checks below match whatever
            // line endings the file has.
            config = File.ReadAllText(game.ConfigFile).Replace("\r", "");
        }
        // Every section/key that Settings.cs binds is in the file with a "## " description above it.
        var bound = Regex.Matches(File.ReadAllText(Source("src/Settings.cs")), @"\.Bind\(\s*""([^""]+)"",\s*""([^""]+)""")
            .Select(m => m.Groups[1].Value + "/" + m.Groups[2].Value).ToList();
        // This guards against the regex matching nothing, which would leave bound empty and let
        // the Except check pass trivially.
        Assert.True(bound.Count > 30, "binds found: " + bound.Count);
        string section = "";
        bool described = false;
        // This set holds section/key pairs, but only for keys that had a "## " line since the
        // previous key or header.
        var written = new System.Collections.Generic.HashSet<string>();
        foreach (string line in config.Split('\n'))
        {
            // A header resets described and a key line uses it up. Setting-type and default lines
            // hold no " = ", so they sit between the description and its key without breaking the
            // pairing.
            if (line.StartsWith('[')) (section, described) = (line.Trim('[', ']'), false);
            else if (line.StartsWith("## ")) described = true;
            else if (line.Contains(" = ")) { if (described) written.Add(section + "/" + line[..line.IndexOf(" = ")]); described = false; }
        }
        // Except lists the bound pairs that were never written with a description, so an empty
        // result means every binding appears described.
        Assert.Empty(bound.Except(written));
        Assert.Contains("## Turns the whole mod on or off.\n# Setting type: Boolean\n# Default value: true\nEnabled = true", config);
        Assert.Contains("# Acceptable value range: From 0 to 30\nFovIncrease = 6", config);
        Assert.Contains("## How far the vision light reaches, in metres.", config);

        // Off: the game's own camera, field of view and vote hint; F and the wheel do nothing.
        string s = Screens(GameProcess.Play(Dead + "press <Keyboard>/f\nwheel -12\nseconds 1\nscreen", "[1. General]\nEnabled = false\n"))[0];
        // This is the game's own camera position, which differs from the mod's (3, 1.8, -1.3) at
        // 1x.
        Near(s, "camera", 3f, 1.5f, -1.4f);
        // 66 is the untouched field of view. With the mod on, the dead-camera test sees 72.
        Assert.Equal(66f, Fov(s), 2);
        Assert.Contains("leave early : [RMB] (Hold)", s);
        Assert.DoesNotContain("light RefinedSpectating", s);
        Assert.Contains("api spectating False", s);
    }

    [Fact]
    public void OldConfigMovesOldDefaultsKeepsChoicesAndClamps()
    {
        // FovIncrease 99 is above the 0 to 30 range and is clamped to 30. LightStrength,
        // LightRange and ReturnTime come back changed, Speed 12 is kept, and ConfigVersion is
        // written as 1.
        string cfg = Config("[2. Camera]\nFovIncrease = 99\n[4. Vision]\nLightStrength = 4\nLightRange = 25\n[6. Freecam]\nSpeed = 12\nReturnTime = 0.35\n");
        Assert.Equal("30", Value(cfg, "FovIncrease"));
        Assert.Equal("5.5", Value(cfg, "LightStrength"));
        Assert.Equal("32", Value(cfg, "LightRange"));
        Assert.Equal("0.4", Value(cfg, "ReturnTime"));
        Assert.Equal("12", Value(cfg, "Speed"));
        Assert.Equal("1", Value(cfg, "ConfigVersion"));
    }

    // A config already moved is never moved again: the user's own 4 stays.
    [Fact]
    public void ConfigAtCurrentVersionKeepsOldDefaultValue() =>
        Assert.Equal("4", Value(Config("[4. Vision]\nLightStrength = 4\n[9. Debug]\nConfigVersion = 1\n"), "LightStrength"));

    [Fact]
    public void DeadCameraFollowsGlidesCutsWidensFovAndApiReportsIt()
    {
        // The script prints screens in this order: alive, dead, one frame after the watched player
        // moves 0.5 m, after a left click, after a second click aimed at a player placed at x 40,
        // and after revive.
        var s = Screens(GameProcess.Play("frames 2\nscreen\nkill 0\nseconds 1\nscreen\nplace 1 3.5 0 0\nframes 1\nscreen\n"
            + "seconds 1\npress <Mouse>/leftButton\nframes 1\nscreen\nseconds 1\nplace 3 40 0 0\npress <Mouse>/leftButton\nscreen\n"
            + "revive 0\nframes 2\nscreen"));
        Assert.Equal(66f, Fov(s[0]), 2); // alive: untouched
        Near(s[1], "camera", 3f, 1.8f, -1.3f);
        // 72 is the base 66 plus the FovIncrease of 6 seen in the written config.
        Assert.Equal(72f, Fov(s[1]), 2);
        Near(s[1], "api spectating True player Carl camera", 3f, 1.8f, -1.3f);
        // Smoothed: one frame after Carl steps 0.5 m the camera lags behind him.
        Assert.InRange(Vec(s[2], "camera")[0], 3.01f, 3.45f);
        // Dana, 2.5 m on, is glided to; Evan, 37 m off, is cut to at once.
        Assert.InRange(Vec(s[3], "camera")[0], 3.55f, 5.9f);
        Near(s[4], "camera", 40f, 1.8f, -1.3f);
        // After revive, the field of view returns to the game's value and the API stops reporting
        // a target.
        Assert.Equal(66f, Fov(s[5]), 2);
        Assert.Contains("api spectating False player -", s[5]);
    }

    [Fact]
    public void WheelZoomsOutToMaxAndBackButNotWhileTypingOrWithZoomOff()
    {
        const string script = Dead + "chat open\nwheel -12\nseconds 1\nscreen\nchat close\nwheel -12\nseconds 1\nscreen\n"
            + "wheel -3\nseconds 0.5\nscreen\nwheel 20\nseconds 1\nscreen";
        // The same script runs twice, and the second run turns Zoom off.
        var runs = Play((script, null), (script, "[2. Camera]\nZoom = false\n"));
        var on = Screens(runs[0]);
        // A wheel turn while chat is open leaves the camera at the 1x distance.
        Assert.Equal(-1.3f, Vec(on[0], "camera")[2], 1); // typing
        Assert.Equal(-5.2f, Vec(on[1], "camera")[2], 1); // 1.3 x PlayerMaxZoom 4
        Assert.Equal(-5.2f, Vec(on[2], "camera")[2], 1); // no further
        // Wheel 20 brings the camera back to exactly the 1x distance and no closer.
        Assert.Equal(-1.3f, Vec(on[3], "camera")[2], 1);
        // With Zoom off, even the wheel turn after chat closes keeps the 1x distance.
        Assert.Equal(-1.3f, Vec(Screens(runs[1])[1], "camera")[2], 1);
    }

    [Fact]
    public void WallsAndDoorsPullCameraInUnlessCollisionOff()
    {
        // A wall behind Carl, a closed door behind Dana, a wall 0.25 m behind Evan.
        const string script = "wall 3 1.5 -0.8 1.5 4 0.1\ndoor 6 1.5 -0.8 1.5 4 0.1\nwall 9 1.5 -0.25 1.5 4 0.1\n" + Dead
            + "screen\npress <Mouse>/leftButton\nseconds 1\nscreen\npress <Mouse>/leftButton\nseconds 1\nscreen";
        // The same walls and door are used in both runs, and the second run has collision off.
        var runs = Play((script, null), (script, "[2. Camera]\nCameraCollision = false\n"));
        var on = Screens(runs[0]);
        // The wall pulls the camera in from z -1.3 to -0.45 in front of it.
        Near(on[0], "camera", 3f, 1.8f, -0.45f);
        Near(on[1], "camera", 6f, 1.8f, -0.45f);
        Near(on[2], "camera", 9f, 1.8f, -0.3f); // never closer than 0.3 m
        var off = Screens(runs[1]);
        // With collision off, the camera keeps the full 1x offset through the wall.
        Near(off[0], "camera", 3f, 1.8f, -1.3f);
        Near(off[1], "camera", 6f, 1.8f, -1.3f);
    }

    [Fact]
    public void DebugLogWritesDiagnosticsWithErrorCountOnlyWhenOn()
    {
        // After the injected message, the second diagnostics line must report at least one error.
        // The second run has no debug config.
        var runs = Play((Dead + "inject gardero.RefinedSpectating.Watch 1 01\nseconds 5.5", "[9. Debug]\nDebugLog = true\n"),
            (Dead, null));
        var lines = runs[0].Split('\n').Where(l => l.Contains("Diagnostics: target")).ToList();
        // Dead takes two frames plus 1 s, and 5.5 s follow, so only two five-second reports fit.
        Assert.Equal(2, lines.Count); // at the start and 5 s later, in 6.5 s
        Assert.Contains("errors 0", lines[0]);
        Assert.True(int.Parse(Regex.Match(lines[1], @"errors (\d+)").Groups[1].Value) >= 1, lines[1]);
        Assert.DoesNotContain("Diagnostics:", runs[1]);
    }

    [Fact]
    public void PreviewUiShowsFakeLabelAndCirclingGhostOnlyWhenOn()
    {
        const string script = Dead + "seconds 0.5\nscreen";
        var runs = Play((script, "[9. Debug]\nPreviewUi = true\n"), (script, null));
        string s = Screens(runs[0])[0];
        // The pattern needs the first decimal of alpha to be 1 to 9, so the label is visible but
        // below full opacity.
        Assert.Matches(@"hud RS_WatchingToo ""Watching Preview Bob too"" alpha 0\.[1-9]", s);
        float[] cam = Vec(s, "camera"), ghost = Vec(s, @"drawn RS_FreecamGhost_-100/Ball at");
        // This is the straight-line distance between the camera and the ghost's ball.
        float d = MathF.Sqrt(Enumerable.Range(0, 3).Sum(i => (cam[i] - ghost[i]) * (cam[i] - ghost[i])));
        Assert.InRange(d, 3f, 5f);
        Assert.Matches(@"label RS_FreecamGhost_-100\S* ""Preview Bob""", s);
        Assert.DoesNotContain("Preview Bob", runs[1]);
        Assert.DoesNotContain("RS_FreecamGhost", runs[1]);
    }

    // Starts the game with that config, and gives the file as the plug-in left it.
    private static string Config(string text)
    {
        // The game is disposed when the method returns, after the file has been read.
        using var game = new GameProcess(text);
        // Waiting for the load message means the plug-in has already rewritten the config.
        game.WaitFor("loaded (vote key");
        return File.ReadAllText(game.ConfigFile);
    }

    /// <summary>
    /// Multiline makes ^ match at each line start, so a key matches only as a whole line prefix. A
    /// missing key gives an empty string.
    /// </summary>
    private static string Value(string config, string key) =>
        Regex.Match(config, "^" + key + @" = (\S+)", RegexOptions.Multiline).Groups[1].Value;

    /// <summary>
    /// AsOrdered keeps results in argument order, so runs[0] always belongs to the first tuple even
    /// though the games run in parallel.
    /// </summary>
    private static string[] Play(params (string Script, string Config)[] runs) =>
        runs.AsParallel().AsOrdered().Select(r => GameProcess.Play(r.Script, r.Config)).ToArray();

    /// <summary>
    /// Skip(1) drops the text before the first screen marker, so element 0 is the first screen
    /// print.
    /// </summary>
    private static string[] Screens(string output) => output.Split("== screen").Skip(1).ToArray();

    private static float Fov(string screen) => F(Regex.Match(screen, @"fov ([-\d.]+)").Groups[1].Value);

    private static float[] Vec(string screen, string prefix)
    {
        // prefix is inserted as regex text, which is why callers can pass patterns such as the
        // escaped ghost name.
        Match m = Regex.Match(screen, prefix + @" \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        Assert.True(m.Success, "no \"" + prefix + "\" in:\n" + screen);
        return new[] { F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value) };
    }

    private static void Near(string screen, string prefix, float x, float y, float z)
    {
        float[] v = Vec(screen, prefix);
        // Each axis must be within 0.03 of the wanted value.
        Assert.True(MathF.Abs(v[0] - x) < .03f && MathF.Abs(v[1] - y) < .03f && MathF.Abs(v[2] - z) < .03f,
            $"{prefix} ({v[0]}, {v[1]}, {v[2]}), wanted ({x}, {y}, {z})");
    }

    /// <summary>
    /// The invariant culture is used so that '.' is always the decimal point, whatever the
    /// machine's locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static string Source(string path)
    {
        // The loop walks up from the build output directory until some ancestor contains the
        // relative path, then returns that full path.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, path))) return Path.Combine(dir.FullName, path);
        throw new FileNotFoundException(path);
    }
}
