// The "Watching too" label and freecam ghosts: each player is its own game process, a host and
// clients on a loopback port, every process built from the same commands and run for the same seconds.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace RefinedSpectating.Tests;

public class SharingTests
{
    // Watch body: kind 1 (player), player 3 (Evan), enemy 0, position 0,0,0.
    // Message bodies (SpectateNet.WriteBody): kind, player slot, enemy id, position.
    private const string WatchEvan = "01" + "03000000" + "0000000000000000" + "000000000000000000000000";
    private const string WatchNothing = "00" + "ffffffff" + "0000000000000000" + "000000000000000000000000";

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Starts the host and then each client in join order, so client ids (and slots) are 1, 2, ...
    private static GameProcess[] Lobby(int clients, Action<string> hostPrepare = null)
    {
        int port = FreePort();
        var all = new GameProcess[clients + 1];
        all[0] = new GameProcess(null, "--host " + port, hostPrepare);
        all[0].WaitFor("[Game] local client 0");
        for (int i = 1; i <= clients; i++)
        {
            all[i] = new GameProcess(null, "--join " + port);
            all[i].WaitFor("[Game] local client " + i);
        }
        return all;
    }

    // Frames only run during a command, so every process gets it at once; then each one's screen.
    private static string[] Step(string commands, params GameProcess[] games)
    {
        foreach (var g in games) g.Send(commands);
        return games.Select(g => g.Screen()).ToArray();
    }

    private static int Labels(string screen) =>
        Regex.Matches(screen, "hud RS_WatchingToo \"Watching Evan too\" alpha").Count;

    private static float[] Vec(string s) =>
        s.Split(',').Select(p => float.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    private static float[] Camera(string screen) => Vec(Regex.Match(screen, @"^camera \(([^)]*)\)", RegexOptions.Multiline).Groups[1].Value);

    // The ghost ball's position and alpha, or null when none is drawn.
    private static (float[] Pos, float Alpha)? Ball(string screen)
    {
        var m = Regex.Match(screen, @"drawn RS_FreecamGhost_1/Ball at \(([^)]*)\) alpha (\S+)");
        return m.Success ? (Vec(m.Groups[1].Value), Vec(m.Groups[2].Value)[0]) : null;
    }

    private static float Dist(float[] a, float[] b) =>
        MathF.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

    [Fact]
    public void WatchingTooLabelIsSharedRelayedFadesAndExpires()
    {
        var games = Lobby(2);
        var (host, carl, dana) = (games[0], games[1], games[2]);
        try
        {
            // Alice, Carl and Dana dead: each one's first living choice is Evan.
            var s = Step("kill 0\nkill 1\nkill 2\nseconds 3", host, carl, dana);
            Assert.Contains("watching Evan", s[0]);
            Assert.Contains("watching Evan", s[1]);
            // Host: under Carl's and Dana's portraits. Dana: under Alice's and, through the relay, Carl's.
            Assert.Equal(2, Labels(s[0]));
            Assert.Equal(2, Labels(s[2]));

            // Harmless mistakes: another format byte, and a relay claiming to come from client 1; taken,
            // either would drop Carl's label at once.
            host.Send("inject gardero.RefinedSpectating.Watch 1 02" + WatchNothing);
            dana.Send("inject gardero.RefinedSpectating.WatchRelay 1 01" + "01000000" + WatchNothing);
            s = Step("frames 20", host, dana);
            Assert.Equal(2, Labels(s[0]));
            Assert.Equal(2, Labels(s[1]));

            // Carl's game ends: his label stays for a while, then goes once 7 s have passed.
            carl.Kill();
            s = Step("seconds 3", host, dana);
            Assert.Equal(2, Labels(s[0]));
            Assert.Equal(2, Labels(s[1]));
            s = Step("seconds 5", host, dana);
            Assert.Equal(1, Labels(s[0]));
            Assert.Equal(1, Labels(s[1]));
            // A client that has left speaks to no one.
            host.Send("inject gardero.RefinedSpectating.Watch 1 01" + WatchEvan);
            s = Step("seconds 1", host, dana);
            Assert.Equal(1, Labels(s[0]));
            Assert.Equal(1, Labels(s[1]));

            // Alice goes to freecam: her labels fade, and so does Dana's label under Alice.
            host.Send("press <Keyboard>/v");
            s = Step("seconds 1", host, dana);
            Assert.Equal(0, Labels(s[0]));
            Assert.Equal(0, Labels(s[1]));
        }
        finally { foreach (var g in games) g.Dispose(); }
    }

    [Fact]
    public void FreecamGhostFollowsFadesWithDistanceAndDimsBehindWalls()
    {
        var games = Lobby(1, plugins => File.WriteAllText(Path.Combine(plugins, "ghost.obj"),
            "o Ball\nv 0 0 0\nv 0.1 0 0\nv 0 0.1 0\nf 1 2 3\no Arrow\nv 0 0 0.1\nv 0 0 0.4\nv 0.02 0 0.1\nf 4 5 6\n"));
        var (host, carl) = (games[0], games[1]);
        try
        {
            // Alice alive: Carl flies in freecam and she sees no ghost.
            Step("kill 1\nkill 2", host, carl);
            carl.Send("press <Keyboard>/v\nmove 0 1");
            var s = Step("seconds 1", host, carl);
            Assert.DoesNotContain("RS_FreecamGhost", s[0]);

            // Alice dead: a ghost named Carl where Carl's camera is, moving along as he flies.
            host.Send("kill 0");
            s = Step("seconds 1", host, carl);
            float[] early = Ball(s[0])?.Pos ?? throw new Exception("no ghost:\n" + s[0]);
            Assert.Matches("label RS_FreecamGhost_1/.* \"Carl\"", s[0]);
            carl.Send("move 0 0");
            s = Step("seconds 2", host, carl);
            var near = Ball(s[0]) ?? throw new Exception("no ghost:\n" + s[0]);
            float[] c = Camera(s[1]);
            Assert.True(Dist(near.Pos, c) < 0.3f, $"ghost {string.Join(",", near.Pos)} camera {string.Join(",", c)}");
            Assert.True(Dist(near.Pos, early) > 2f, "the ghost did not move with the freecam");
            Assert.Equal(0.38f, near.Alpha, 0.02f); // close by: full ball alpha
            Assert.Contains("Freecam ghost model loaded.", host.Output);
            Assert.Contains("ghost.obj not found next to the mod", carl.Output);

            // Evan (whom Alice watches) walks 57 m past the ghost: between FadeStart 52 and HideDistance 60.
            string at(float dz) => FormattableString.Invariant($"{c[0]} 0 {c[2] + dz}");
            s = Step("place 3 " + at(57) + "\nseconds 1.5", host, carl);
            var far = Ball(s[0]) ?? throw new Exception("no ghost:\n" + s[0]);
            float d = Dist(Camera(s[0]), far.Pos);
            Assert.InRange(d, 52.5f, 59.5f);
            Assert.Equal(0.38f * (1f - (d - 52f) / 8f), far.Alpha, 0.02f);
            s = Step("place 3 " + at(80) + "\nseconds 1", host, carl);
            Assert.DoesNotContain("RS_FreecamGhost_1/Ball", s[0]);

            // Close again but behind a wall: dimmed to BehindWalls 0.35.
            s = Step("place 3 " + at(6) + FormattableString.Invariant($"\nwall {c[0]} {c[1]} {c[2] + 2} 10 10 0.2\nseconds 1.5"), host, carl);
            var walled = Ball(s[0]) ?? throw new Exception("no ghost:\n" + s[0]);
            Assert.True(Camera(s[0])[2] > c[2] + 2.5f, "the camera is not past the wall:\n" + s[0]);
            Assert.Equal(0.38f * 0.35f, walled.Alpha, 0.02f);
        }
        finally { foreach (var g in games) g.Dispose(); }
    }
}
