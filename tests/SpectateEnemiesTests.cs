// SpectateEnemies installed next to the plug-in (the game started with --spectate-enemies).
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace RefinedSpectating.Tests;

public class SpectateEnemiesTests
{
    private const string CameraSettings = "[2. Camera]\nCameraHeight = 0\nSmoothCamera = false\n";
    // Players stand at x = 0 (Alice, the local one), 3 (Carl), 6 (Dana), 9 (Evan); enemies are watched from -z.
    private const string Enemies = "enemy 500 Giant 9 0 8 4\nenemy 501 Bug 20 0 8 1\nenemy 502 Dog 30 0 8 2";
    private static readonly float[] Giant = { 9f, 2f, 8f }, Bug = { 20f, 0.5f, 8f };

    [Fact]
    public void SpectateEnemiesWorksAlongside()
    {
        using (var game = new GameProcess(CameraSettings, "--spectate-enemies"))
        {
            game.WaitFor("SpectateEnemies found (zoom: ok, flashlight: ok, enemy list: ok, switch back: ok).");

            // Its flashlight, on before the first frame, goes out and its key stays off; the hint shows ours.
            Assert.Contains("light SpectateCamera ", game.Screen("kill 0\nhold <Mouse>/rightButton\nrelease <Mouse>/rightButton"));
            string s = game.Screen("frames 2\npress <Mouse>/rightButton");
            Assert.DoesNotContain("light SpectateCamera ", s);
            Assert.Contains(@"\nVision : [F]\nPrevious : [Right Button]\nFreecam : [V]\n", s);
            Assert.DoesNotContain("Flashlight", s);
            Assert.Contains("watching Dana", s);

            // On an enemy the camera fits its size (4 m -> 3.6 m), and the wheel zooms between 0.4x and 7x.
            s = game.Screen(Enemies + "\npress <Keyboard>/x\nseconds 1");
            Assert.Contains("api spectating True player -", s);
            Assert.Equal(3.6, Distance(s, Giant), 0.05);
            s = game.Screen("wheel 20\nseconds 1");
            Assert.Equal(1.44, Distance(s, Giant), 0.05);
            Assert.Contains(@"\nZoom : 0.4x\n", s);
            s = game.Screen("wheel -30\nseconds 1");
            Assert.Equal(25.2, Distance(s, Giant), 0.05);
            Assert.Contains(@"\nZoom : 7.0x\n", s);
            // Its zoom keys are off: neither the camera nor its zoom moves.
            Assert.Contains(@"\nZoom : 7.0x\n", game.Screen("press <Keyboard>/pageUp"));
            s = game.Screen("press <Keyboard>/pageDown");
            Assert.Contains(@"\nZoom : 7.0x\n", s);
            Assert.Equal(25.2, Distance(s, Giant), 0.05);

            // Right mouse goes back to the previous living enemy: the Dog (dead) is skipped.
            s = game.Screen("wheel 30\nenemy-dies 502\npress <Mouse>/rightButton\nseconds 1");
            Assert.Equal(0.6, Distance(s, Bug), 0.05);
            s = game.Screen("press <Mouse>/rightButton\nseconds 1");
            Assert.Equal(1.44, Distance(s, Giant), 0.05);

            // While its menu is open, our wheel, previous and freecam keys do nothing.
            s = game.Screen("press <Keyboard>/m\nwheel -5\npress <Mouse>/rightButton\npress <Keyboard>/v\nseconds 1");
            Assert.Equal(1.44, Distance(s, Giant), 0.05);
            Assert.DoesNotContain("(Freecam)", s);
            game.Send("press <Keyboard>/m");

            // Back to players: the one nearest the camera (Evan), not the game's first pick (Carl) or the last one (Dana).
            s = game.Screen("press <Keyboard>/x\nframes 2");
            Assert.Contains("api spectating True player Evan", s);
            Assert.Contains("watching Evan", s);

            // In freecam its swap key is paused; leaving freecam on enemies goes back to players; then the key is back.
            s = game.Screen("press <Keyboard>/x\npress <Keyboard>/v\npress <Keyboard>/x\nframes 5");
            Assert.Contains("\"(Freecam)\"", s);
            Assert.Contains("api spectating True player -", s);
            s = game.Screen("press <Keyboard>/v\nseconds 1");
            Assert.Contains("api spectating True player Evan", s);
            Assert.DoesNotContain("(Freecam)", s);
            Assert.Contains("api spectating True player -", game.Screen("press <Keyboard>/x\nframes 2"));

            // With nobody alive, the swap back is refused with a tip.
            s = game.Screen("kill 1\nkill 2\nkill 3\npress <Keyboard>/x\nframes 2");
            Assert.Contains("api spectating True player -", s);
            Assert.Contains("hud SpectatorTipText \"Nobody alive to spectate\"", s);
        }

        // UseThisZoom and DisableFlashlight off: its zoom keys and flashlight are its own again.
        using (var game = new GameProcess(CameraSettings + "[5. SpectateEnemies]\nUseThisZoom = false\nDisableFlashlight = false\n", "--spectate-enemies"))
        {
            string s = game.Screen("kill 0\nenemy 500 Giant 9 0 8 4\nframes 2");
            Assert.Contains(@"\nFlashlight : [Right Button]\n", s);
            Assert.DoesNotContain("Vision : [F]", s);
            Assert.Contains("light SpectateCamera ", game.Screen("press <Mouse>/rightButton"));
            double before = Distance(game.Screen("press <Keyboard>/x\nframes 2"), Giant);
            double after = Distance(game.Screen("press <Keyboard>/pageDown\nframes 2"), Giant);
            Assert.Equal(4.0, before, 0.05);
            Assert.Equal(5.0, after, 0.05);
        }

        // This plug-in's zoom off (UseThisZoom still on): its zoom keys move its own camera and zoom level.
        using (var game = new GameProcess(CameraSettings + "Zoom = false\n", "--spectate-enemies"))
        {
            game.Send("kill 0\nenemy 500 Giant 9 0 8 4\nframes 2\npress <Keyboard>/x\nframes 2");
            string s = game.Screen("press <Keyboard>/pageDown\nframes 2");
            Assert.Equal(5.0, Distance(s, Giant), 0.05);
            Assert.Contains(@"\nZoom : 1.3x\n", s);
        }
    }

    // The spectate camera's distance from a point, read from the screen's "camera (x, y, z)" line.
    private static double Distance(string screen, float[] to)
    {
        Match m = Regex.Match(screen, @"^camera \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline);
        Assert.True(m.Success, screen);
        double sq = 0;
        for (int i = 0; i < 3; i++) sq += Math.Pow(double.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture) - to[i], 2);
        return Math.Sqrt(sq);
    }
}
