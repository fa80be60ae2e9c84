/*
 * Tests for the JSON helper and the settings store. They run one after another because each test
 * repoints the static Cfg at its own folder. TempCfg gives every test a fresh, random temporary
 * directory and an emptied Cfg.V, so no test sees another test's keys.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    /// <summary>Points Cfg at a new, empty temporary folder, never at the user's own.</summary>
    public static string TempCfg()
    {
        string d = Path.Combine(Path.GetTempPath(), "fonbook-test-" + Path.GetRandomFileName());
        // Dir, File and V are static and shared, so all three are reset together. MelderTests also
        // relies on Cfg.Dir as its per-test folder.
        Cfg.Dir = d; Cfg.File = Path.Combine(d, "melder.ini"); Cfg.V.Clear();
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void JsonParseReadsEscapesAndUnquotedValues()
    {
        var d = Json.Parse("{\"a\": \"x\\\"y\\\\z\\nq\\tw\\u00e4\\r\\n\", \"n\":42 , \"b\":true,\"z\":null}");
        Assert.Equal("x\"y\\z\nq\twä\n", d["a"]);
        Assert.Equal("42", d["n"]);
        Assert.Equal("true", d["b"]);
        Assert.Equal("null", d["z"]);
    }

    [Fact]
    public void JsonQuoteEscapesAndRoundTrips()
    {
        string v = "Anruf \"Müller\" \\ C:\n\tEnde\u0001";
        Assert.Equal("\"Anruf \\\"Müller\\\" \\\\ C:\\u000a\\u0009Ende\\u0001\"", Json.Q(v));
        Assert.Equal("\"\"", Json.Q(null));
        Assert.Equal(v, Json.Parse("{\"k\":" + Json.Q(v) + "}")["k"]);
    }

    [Fact]
    public void CfgLoadSkipsLinesWithoutKeyAndLastRepeatWins()
    {
        TempCfg();
        // The expected count is 2. The "=leer" line has an empty key and the next line has no "=",
        // so only server and name remain. The padded server key is trimmed, and its later value b
        // replaces a.
        File.WriteAllText(Cfg.File, "=leer\r\nohne Gleichheitszeichen\r\n server = a \r\nserver=b\r\nname=\r\n");
        Cfg.Load();
        Assert.Equal(2, Cfg.V.Count);
        Assert.Equal("b", Cfg.Get("server", "x"));
        Assert.Equal("", Cfg.Get("name", "x"));
        Assert.Equal("x", Cfg.Get("token", "x"));
    }

    [Fact]
    public void CfgSaveThenLoadKeepsUtf8()
    {
        TempCfg();
        Cfg.V["name"] = "Jürgen Weiß – Büro"; Cfg.Save();
        byte[] raw = File.ReadAllBytes(Cfg.File);
        // 0xEF would start a UTF-8 byte order mark, so the file must be written without one.
        Assert.NotEqual(0xEF, raw[0]);
        Cfg.V.Clear(); Cfg.Load();
        Assert.Equal("Jürgen Weiß – Büro", Cfg.Get("name"));
    }
}
