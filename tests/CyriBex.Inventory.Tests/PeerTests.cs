/*
 * Host runs the built example host as a dotnet child process: it writes every command line and a
 * final quit to standard input, closes it, and returns all of standard output once the process
 * exits. The gear, screen and slot tests reuse it. The tests here drive a second player, bob,
 * through "as bob" commands. BobPutsWood is the shared prefix that places chest box, joins bob and
 * has him put 30 wood into it; some tests take only its first four entries, to stop before bob
 * acts.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Jobs between players: the host (examples/Host) runs a server and a joined player in one process,
// as a player would drive them, and its output is read back.
public class PeerTests
{
    internal static string Host(params string[] lines)
    {
        // Walks up from the test binary folder until it finds a folder holding examples/Host, then
        // builds the host path from that root.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "examples", "Host"))) root = Path.GetDirectoryName(root);
        // Each run gets its own temporary directory, used as the working directory and passed as
        // the host's first argument, so runs share no saved data; the finally block deletes it
        // recursively, even when starting the process throws.
        var config = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = config };
            // The host must already be built as Debug for net10.0 at this fixed path.
            start.ArgumentList.Add(Path.Combine(root, "examples", "Host", "bin", "Debug", "net10.0", "Host.dll"));
            start.ArgumentList.Add(config);
            using var host = Process.Start(start);
            // Appending quit and closing standard input let the host finish on its own; ReadToEnd
            // returns only when the host closes its output, and WaitForExit then waits for the
            // exit.
            host.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
        finally { Directory.Delete(config, true); }
    }

    /// <summary>
    /// Bob's wood is moved from (0, 0) to (0, 1) before "put 0,1", and the frames steps give each
    /// side time to apply what the other did.
    /// </summary>
    static readonly string[] BobPutsWood =
    {
        "chest place box 4 2", "frames 100", "join bob", "frames 100",
        "as bob give Wood 30", "as bob move 0 0 0 1", "as bob open box", "as bob put 0,1", "frames 30",
    };

    [Fact]
    public void AJoinedPlayersPutLandsInTheServersChestAndTheServerTakesItBack()
    {
        // The server's view of the box shows bob's 30 wood while bob carries nothing; after the
        // server takes it, the server carries the 30 and bob sees the box empty.
        var output = Host([.. BobPutsWood, "chestinv box", "as bob inv", "open box", "take 0,0", "frames 30", "inv", "as bob chestinv box"]);
        Assert.Contains("(0, 0) Wood x30/100\n1 stacks\ntotal weight 0\n", output);
        Assert.Contains("(0, 0) Wood x30/100 weight 30\ntotal weight 30\n0 stacks\n", output);
    }

    [Fact]
    public void TwoPlayersWithTheChestOpenSeeEachOthersDragsAndTakes()
    {
        // The first four entries stop after bob joins, so the server opens the box before bob does
        // and watches his drag to chest cell (3, 1).
        var output = Host([.. BobPutsWood[..4], "open box", "as bob give Wood 30", "as bob move 0 0 0 1", "as bob open box",
            "as bob drag bag 0,1 chest 3,1", "frames 10", "chestinv box", "take 3,1", "frames 10", "as bob chestinv box"]);
        Assert.Contains("(3, 1) Wood x30/100\n1 stacks\ntake Wood", output);
        Assert.EndsWith("0 stacks\n", output);
    }

    [Fact]
    public void AChestWhoseHolderLeavesPassesToTheServerWithWhatItHolds()
    {
        // Bob places and fills the crate himself, then leaves; the server must report that
        // sequencing started and still list his 5 wood in the crate.
        var output = Host("join bob", "frames 50", "as bob chest place crate 3 2", "as bob give Wood 5", "as bob move 0 0 0 1",
            "as bob open crate", "as bob put 0,1", "frames 2", "as bob leave", "frames 150", "chestinv crate");
        Assert.Contains("sequencing started", output);
        Assert.EndsWith("(0, 0) Wood x5/100\n1 stacks\n", output);
    }

    [Fact]
    public void APutFromOutOfReachIsRefusedAndItsStackComesBack()
    {
        // BobPutsWood[6] is bob opening the box; he then walks 200 away, so his later put is
        // refused, and he keeps all 9 stone while the chest stays empty.
        var output = Host([.. BobPutsWood[..4], BobPutsWood[6], "as bob walk 200 0", "frames 10", "as bob give Stone 9", "as bob move 0 0 0 1", "as bob put 0,1", "frames 300", "as bob inv", "chestinv box"]);
        Assert.Contains("(0, 0) Stone x9/100 weight 9\ntotal weight 9\n0 stacks\n", output);
    }

    [Fact]
    public void ABrokenSharedChestSpillsWhatWasPutOnceAndIsGoneForEveryPlayer()
    {
        // Breaking the box spills the 30 wood once, as a single drop at 2 0 0, and afterwards
        // bob's client no longer knows the chest.
        var output = Host([.. BobPutsWood, "break box", "drops", "frames 300", "as bob inv", "as bob chestinv box"]);
        Assert.Contains("broke box\nWood x30 at 2 0 0\n1 drops\n", output);
        Assert.Contains("total weight 0\nerror: no chest box", output);
    }

    [Fact]
    public void AChestAJoinedPlayerPlacesIsHandedToTheServerAndTakesBothPlayersPuts()
    {
        var output = Host("join bob", "frames 50", "as bob chest place crate 3 2", "frames 150",
            "give Stone 10", "move 0 0 0 1", "open crate", "put 0,1", "frames 20",
            "as bob give Wood 5", "as bob move 0 0 0 1", "as bob open crate", "as bob put 0,1", "frames 20", "chestinv crate");
        Assert.Contains("sequencing started", output);
        Assert.Contains("(0, 0) Stone x10/100\n(1, 0) Wood x5/100\n2 stacks\n", output);
    }
}
