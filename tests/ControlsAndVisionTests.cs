// Controls, vision, freecam and voices, each played from the start with a player's keys and settings, read off the screen print.
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Xunit;

namespace RefinedSpectating.Tests;

public class ControlsAndVisionTests
{
    private const string Rmb = "<Mouse>/rightButton";

    // The screen prints of a played script, in order.
    private static string[] Screens(string script, string config = null) =>
        GameProcess.Play(script, config).Split("== screen").Skip(1).ToArray();

    private static string Watching(string screen) => Regex.Match(screen, @"watching (\S+)").Groups[1].Value;
    private static string Hud(string screen, string name) => Regex.Match(screen, "hud " + name + " \"([^\"]*)\"").Groups[1].Value;
    private static int Votes(string screen) => int.Parse(Regex.Match(screen, @"votes (\d+)").Groups[1].Value);
    private static int Frame(string screen) => int.Parse(Regex.Match(screen, @"frame (\d+)").Groups[1].Value);
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Vector3 V(string text)
    {
        float[] n = text.Split(',').Select(F).ToArray();
        return new Vector3(n[0], n[1], n[2]);
    }

    private static Vector3 Camera(string screen) => V(Regex.Match(screen, @"camera \(([^)]*)\)").Groups[1].Value);

    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

    // Metres a second the camera flew between two screen prints (the print carries the frame, 60 a second).
    private static Vector3 Velocity(string a, string b) => (Camera(b) - Camera(a)) * 60f / (Frame(b) - Frame(a));

    [Fact]
    public void RightMouseGoesToThePreviousLivingPlayer()
    {
        string[] s = Screens($"""
            kill 0
            frames 2
            chat open
            press {Rmb}
            chat close
            screen
            press {Rmb}
            screen
            seconds 0.6
            press <Keyboard>/v
            press {Rmb}
            screen
            press <Keyboard>/v
            kill 2
            press {Rmb}
            screen
            kill 3
            press {Rmb}
            screen
            """);
        Assert.Equal("Carl", Watching(s[0]));   // typing in chat: nothing
        Assert.Equal("Evan", Watching(s[1]));   // wraps past the local player (Alice, slot 0)
        Assert.Equal("Evan", Watching(s[2]));   // freecam (following Evan, the nearest): nothing
        Assert.Equal("Carl", Watching(s[3]));   // skips dead Dana
        Assert.Equal("Carl", Watching(s[4]));   // only Carl alive: stays
    }

    [Fact]
    public void HoldingSpaceVotesAndTheHintsNameIt()
    {
        string[] s = Screens($"""
            kill 0
            frames 2
            screen
            controller on
            frames 2
            screen
            controller off
            hold {Rmb}
            seconds 1.3
            release {Rmb}
            screen
            hold <Keyboard>/space
            seconds 1.3
            release <Keyboard>/space
            screen
            """);
        Assert.Contains("leave early : [Space] (Hold)", Hud(s[0], "HoldButtonToEndGameEarlyText"));
        Assert.Contains("Hold [Space] to vote", Hud(s[0], "SpectatorTipText"));
        Assert.Contains("[Button North]", Hud(s[1], "HoldButtonToEndGameEarlyText"));
        Assert.Equal(0, Votes(s[2]));           // right mouse no longer votes
        Assert.Equal(1, Votes(s[3]));
        Assert.Equal("Voted for ship to leave early", Hud(s[3], "HoldButtonToEndGameEarlyText"));

        // Setting off: right mouse votes as in the game, Space doesn't, and the hints keep [RMB].
        string[] off = Screens($"""
            kill 0
            frames 2
            hold <Keyboard>/space
            seconds 1.3
            release <Keyboard>/space
            screen
            hold {Rmb}
            seconds 1.3
            release {Rmb}
            screen
            """, "[3. Controls]\nVoteOnOwnKey = false\n");
        Assert.Contains("[RMB]", Hud(off[0], "HoldButtonToEndGameEarlyText"));
        Assert.Contains("Hold [RMB] to vote", Hud(off[0], "SpectatorTipText"));
        Assert.Equal(0, Votes(off[0]));
        Assert.Equal(1, Votes(off[1]));
    }

    [Fact]
    public void EDoesNotSwitchPlayersWhileDead()
    {
        const string script = "kill 0\nframes 2\npress <Keyboard>/e\nscreen\nseconds 0.6\npress <Keyboard>/v\npress <Keyboard>/e\nscreen";
        Assert.Equal("Carl", Watching(Screens(script)[0]));

        // Setting off: E switches as in the game, but never in freecam (following Dana, the nearest).
        string[] off = Screens(script, "[3. Controls]\nInteractDoesntCycle = false\n");
        Assert.Equal("Dana", Watching(off[0]));
        Assert.Equal("Dana", Watching(off[1]));
    }

    private static Match Light(string screen) =>
        Regex.Match(screen, @"\nlight .* intensity ([\d.]+) range ([\d.]+) at \(([^)]*)\)");

    [Fact]
    public void FFadesSpectatorVisionInAndOut()
    {
        string[] s = Screens("""
            press <Keyboard>/f
            kill 0
            chat open
            press <Keyboard>/f
            chat close
            frames 2
            screen
            press <Keyboard>/f
            seconds 0.3
            screen
            seconds 0.5
            screen
            press <Keyboard>/f
            seconds 0.8
            screen
            press <Keyboard>/f
            seconds 0.8
            screen
            revive 0
            frames 2
            kill 0
            seconds 0.8
            screen
            """);
        const float full = 366.9f * 5.5f;       // the game's night vision x LightStrength
        Assert.False(Light(s[0]).Success);      // F while alive or typing: nothing
        float mid = F(Light(s[1]).Groups[1].Value);
        Assert.InRange(mid, 0.2f * full, 0.8f * full);
        Match on = Light(s[2]);
        Assert.InRange(F(on.Groups[1].Value), full - 1f, full + 1f);
        Assert.Equal(32f, F(on.Groups[2].Value));
        Near(Camera(s[2]), V(on.Groups[3].Value));
        Assert.Matches(@"volume .* weight 1\.00 postExposure 0\.20 lift \(1\.00, 1\.00, 1\.00, 0\.05\)", s[2]);
        Assert.False(Light(s[3]).Success);      // F again: faded out
        Assert.DoesNotMatch(@"volume .* weight [^0]", s[3]);
        Assert.True(Light(s[4]).Success);
        Assert.False(Light(s[5]).Success);      // living again turned it off, so dying again starts dark
    }

    [Fact]
    public void VFliesAFreeCameraAndGlidesBack()
    {
        string[] s = Screens("""
            press <Keyboard>/v
            kill 0
            frames 2
            chat open
            press <Keyboard>/v
            chat close
            screen
            press <Keyboard>/v
            look 90 0
            press <Mouse>/leftButton
            screen
            move 0 1
            seconds 0.6
            screen
            seconds 0.3
            screen
            move 0 0
            hold <Keyboard>/e
            seconds 0.6
            screen
            seconds 0.3
            screen
            release <Keyboard>/e
            hold <Keyboard>/q
            hold <Keyboard>/leftShift
            seconds 0.6
            screen
            seconds 0.3
            screen
            release <Keyboard>/q
            release <Keyboard>/leftShift
            move 0 1
            wheel -40
            seconds 0.8
            screen
            seconds 0.3
            screen
            wheel 30
            seconds 0.8
            screen
            seconds 0.3
            screen
            move 0 0
            place 2 60 0 3
            press <Keyboard>/v
            frames 6
            screen
            seconds 0.6
            screen
            """);
        // V while alive or typing: still the game's follow camera.
        Assert.Equal("(Spectating: Carl)", Hud(s[0], "SpectatingPlayerText"));
        Assert.Equal("(Freecam)", Hud(s[1], "SpectatingPlayerText"));
        Assert.Equal("Carl", Watching(s[1]));   // left click didn't switch
        // Speed 8 along the look (turned to +x), up on E, down on Q with sprint x3, wheel 0.2x and 5x.
        Near(new Vector3(8f, 0f, 0f), Velocity(s[2], s[3]), 0.8f);
        Near(new Vector3(0f, 8f, 0f), Velocity(s[4], s[5]), 0.8f);
        Near(new Vector3(0f, -24f, 0f), Velocity(s[6], s[7]), 2f);
        Near(new Vector3(1.6f, 0f, 0f), Velocity(s[8], s[9]), 0.4f);
        Near(new Vector3(40f, 0f, 0f), Velocity(s[10], s[11]), 3f);
        // V again: back to the nearest living player, gliding, ending 1.3 m behind him (CameraHeight 0.3).
        Vector3 end = new(60f - 1.3f, 1.8f, 3f);
        Assert.Equal("Dana", Watching(s[12]));
        Assert.Equal("(Spectating: Dana)", Hud(s[12], "SpectatingPlayerText"));
        Assert.True(Vector3.Distance(Camera(s[12]), end) > 0.5f, "no glide: " + Camera(s[12]));
        Near(end, Camera(s[13]));
    }

    private static Match Voice(string screen, string name) =>
        Regex.Match(screen, "voice " + name + @" reverb (\w+) echo (\w+) highpass (\w+) (\d+) lowpass (\w+) (\d+)");

    [Fact]
    public void DeadPlayersVoicesAreCleanForADeadListener()
    {
        const string script = "place 1 0 0 0 0 inside\nkill 1\nkill 0\nframes 2\nscreen\nrevive 0\nframes 2\nscreen";
        const string game = "voice Carl reverb on echo on highpass off 5000 lowpass on 20000";
        string[] s = Screens(script);
        Match clean = Voice(s[0], "Carl");
        Assert.Equal(("off", "off", "on", "on"), (clean.Groups[1].Value, clean.Groups[2].Value, clean.Groups[3].Value, clean.Groups[5].Value));
        Assert.InRange(F(clean.Groups[4].Value), 50f, 200f);
        Assert.InRange(F(clean.Groups[6].Value), 5000f, 10000f);
        Assert.Contains(game, s[1]);            // living again: the game's values back

        // Setting off: the game's values stay while dead.
        Assert.Contains(game, Screens(script, "[7. Other spectators]\nCleanSpectatorVoices = false\n")[0]);
    }
}
