namespace Dalsatec.Launcher.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    const string Ok = """{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [] }""";
    /// <summary>
    /// This is 64 hex digits; the "ab" case shows a shorter hash is refused.
    /// </summary>
    const string Sha = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// Refused: not an object, another product, format 2, no version, an exe or file path leaving
    /// the folder, a short hash, a negative size. "SHA" is replaced by Sha.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("""{ "format": 1, "product": "OTHER", "version": "1.0", "exe": "g.exe" }""")]
    [InlineData("""{ "format": 2, "product": "DALSATEC", "version": "1.0", "exe": "g.exe" }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "exe": "g.exe" }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "../g.exe" }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [ { "path": "a", "size": 1, "sha256": "ab" } ] }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [ { "path": "../a", "size": 1, "sha256": "SHA" } ] }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [ { "path": "a", "size": -1, "sha256": "SHA" } ] }""")]
    public void ManifestParseRefuses(string json)
        => Assert.Throws<FormatException>(() => Manifest.Parse(json.Replace("SHA", Sha), new Uri("https://updates.example/dl/manifest.json")));

    [Fact]
    public void ManifestParseReadsFilesAndResolvesUris()
    {
        // Hashes are kept lowercase; a base without a trailing slash is still a folder, and spaces
        // become %20. Without a base, files resolve beside the manifest.
        var m = Manifest.Parse(Ok.Replace("[]", $$"""[ { "path": "data/a b.pak", "size": 3, "sha256": "{{Sha.ToUpperInvariant()}}" } ], "base": "/dl/release/files" """),
            new Uri("https://updates.example/dl/manifest.json"));
        Assert.Equal(Sha, m.Files[0].Sha256);
        Assert.Equal("https://updates.example/dl/release/files/data/a%20b.pak", m.FileUri(m.Files[0]).AbsoluteUri);
        m = Manifest.Parse(Ok.Replace("[]", $$"""[ { "path": "a.pak", "size": 3, "sha256": "{{Sha}}" } ]"""), new Uri("https://updates.example/dl/manifest.json"));
        Assert.Equal("https://updates.example/dl/a.pak", m.FileUri(m.Files[0]).AbsoluteUri);
    }

    /// <summary>
    /// Only plain relative paths with "/" pass: no empty, "." or ".." segment, no drive, no segment
    /// ending in a space or dot.
    /// </summary>
    [Theory]
    [InlineData("game/data.pak", true)]
    [InlineData("a.exe", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a/../../b", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:x", false)]
    [InlineData("a//b", false)]
    [InlineData("a/./b", false)]
    [InlineData("a /b", false)]
    [InlineData("a./b", false)]
    public void SafePathKeepsFilesInside(string p, bool ok) => Assert.Equal(ok, Manifest.SafePath(p));

    /// <summary>
    /// Parts compare as numbers, missing parts count as zero, and "v2" still ranks above 1.9.9.
    /// </summary>
    [Theory]
    [InlineData("0.51.0", "0.5.1", 1)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("1.2.3", "1.10", -1)]
    [InlineData("v2", "1.9.9", 1)]
    public void CompareVersionsIsNumeric(string a, string b, int r) => Assert.Equal(r, Manifest.CompareVersions(a, b));

    [Fact]
    public void LocalStateRoundTripsAndACorruptFileStartsClean()
    {
        var f = Path.Combine(Stub.Temp(), "state.json");
        var st = new LocalState { Version = "0.51.0", Exe = "g.exe", Args = "-x", Channel = "beta" };
        st.Files["Data/A.pak"] = new FileRec { Size = 3, MTime = 42, Sha256 = Sha };
        st.Save(f);
        var back = LocalState.Load(f);
        Assert.Equal(("0.51.0", "g.exe", "-x", "beta"), (back.Version, back.Exe, back.Args, back.Channel));
        Assert.Equal((3L, 42L, Sha), (back.Files["data/a.pak"].Size, back.Files["data/a.pak"].MTime, back.Files["data/a.pak"].Sha256));

        File.WriteAllText(f, "{ \"version\": ");
        Assert.Equal("", LocalState.Load(f).Version);
    }
}
