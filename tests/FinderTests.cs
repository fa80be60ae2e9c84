/*
 * Tests for locating the server: the console /find switch, the sign-in form's search button, a TCP
 * sweep over a virtual Ethernet pair, and the choice among several hits. Tests that need a
 * searchable server start their own StubServer on another port and dispose it. The shared fixture
 * only supplies an address for LoginForm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Xunit;

/// <summary>Finding the server. The main stand-in (fixture) does not answer the search.</summary>
[Collection("server")]
public class FinderTests
{
    readonly StubServer S;
    public FinderTests(StubServer s) { S = s; }

    /// <summary>
    /// Runs a command without the shell and waits for it. The returned text ends in the exit code,
    /// so asserts can match "-&gt; 0" and still show the whole command on failure.
    /// </summary>
    static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        p.WaitForExit();
        return file + " " + args + " -> " + p.ExitCode;
    }

    [Fact]
    public void SearchFindsTheAnsweringServerAndWarnsWhenItIsLocalOnly()
    {
        using (new StubServer("--bind 127.0.0.1 --name fonbook-pc", 8086))
        {
            // Console.Out is swapped and restored in finally, so a throwing Main cannot leave
            // later tests writing into this buffer.
            var output = new StringWriter(); TextWriter old = Console.Out;
            Console.SetOut(output);
            try { H.Main("/find"); } finally { Console.SetOut(old); }
            Assert.Equal("localhost | http://localhost:8086 | 1.0-stub | lan=False" + Environment.NewLine, output.ToString());

            H.Ui(delegate {
                using (var f = new LoginForm(S.Url, "max"))
                {
                    f.Show();
                    H.Click(f, "🔍 Suchen");
                    H.Pump(() => f.Server.Text == "http://localhost:8086");
                    Assert.Contains("nur auf dem Server-PC selbst erreichbar", H.Get<Label>(f, "Err").Text);
                    Assert.Equal("localhost", f.FoundName);
                }
            });
        }
    }

    [Fact]
    public void TcpSweepFindsAServerThatDoesNotAnswerTheSearch()
    {
        // The sweep needs an isolated network. Any non-loopback interface stops the test before it
        // creates interfaces.
        Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
            "run the tests inside a private network namespace (unshare -n), see README");
        try
        {
            // Creates a veth pair in one /24 so the sweep reaches the server bound to .2. Deleting
            // fbt0 in finally also removes its peer.
            foreach (string c in new[] { "link add fbt0 type veth peer name fbt1", "addr add 10.251.73.1/24 dev fbt0", "addr add 10.251.73.2/24 dev fbt1", "link set fbt0 up", "link set fbt1 up" })
                Assert.EndsWith("-> 0", Run("ip", c));
            using (new StubServer("--bind 10.251.73.2 --no-udp", 8085))
            {
                Finder.Hit h = Finder.Find().Single();
                Assert.Equal("http://10.251.73.2:8085", h.Url);
                Assert.Equal("10.251.73.2", h.Name);
            }
        }
        finally { Run("ip", "link del fbt0"); }
    }

    [Fact]
    public void SeveralHitsOfferAChoiceAndPreferLanServers()
    {
        var hits = new List<Finder.Hit> {
            new Finder.Hit { Name = "localhost", Url = "http://localhost:8085", Lan = true },
            new Finder.Hit { Name = "buero", Url = "http://buero:8085", Lan = false },
            new Finder.Hit { Name = "server-pc", Url = "http://server-pc:8085", Version = "1.0" },
            new Finder.Hit { Name = "nas", Url = "http://nas:8085" } };
        H.Ui(delegate {
            using (var f = new LoginForm(S.Url, "max"))
            {
                f.Show();
                // Found is private and is reached by reflection. H.Call picks the overload from
                // the runtime types List<Finder.Hit> and bool.
                H.Call(f, "Found", hits, false);
                Assert.Equal("http://server-pc:8085", f.Server.Text);
                Assert.Equal("2 FonBook-Server gefunden – bitte den richtigen auswählen.", H.Get<Label>(f, "Err").Text);
            }
        });
    }
}
