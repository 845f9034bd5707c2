namespace Dalsatec.Launcher.Tests;

/// <summary>Jobs 7 and 8: news and the server card from the running stand-in (stubs/start) at the
/// game API's own address, and one frame rendered to a PNG through Program.Main.</summary>
public class SideTests
{
    [Fact]
    public async Task NewsAndServerCardFromTheGameApi()
    {
        var app = new App(Stub.Temp(), new Uri("https://updates.example/dl/manifest.json"));
        await app.LoadSideInfo(default);
        Assert.Equal(new[] { "Версия 0.51: новая карта и крафт", "Глобальный вайп 11 декабря", "Открыт официальный сервер", "Дневник разработчиков №7" },
            app.News.Select(n => n.Title));
        // The first item carries a PNG (signature 0x89 "PNG"); the second has none.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, app.News[0].ImageBytes![..4]);
        Assert.Null(app.News[1].ImageBytes);
        var c = app.Server!;
        Assert.Equal(("DALSATEC #1", true, "PvP", "RU", "Северные пустоши", 4, 87, 200), (c.Name, c.Official, c.Mode, c.Region, c.Map, c.MapSize, c.Players, c.MaxPlayers));
        Assert.Equal(("Еженедельно", 1797811200L), (c.Wipe, c.WipeNext));
        Assert.Equal("0.50.0", app.MinBuild);
    }

    [Fact]
    public async Task ShotRendersOneFrameToAPng()
    {
        await using var s = await Stub.Start();
        var png = Path.Combine(s.Root, "shot.png");
        Assert.Equal(0, Program.Main(new[] { "--shot", png, "--scale", "1.5", "--shot-after", "10", "--root", s.Root, "--manifest", s.ManifestUri.ToString() }));
        var b = File.ReadAllBytes(png);
        // Bytes 16–23 are the big-endian width and height in the PNG header; 1440×948 at scale 1.5
        // is a 960×632 layout.
        Assert.Equal((1440, 948), (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]));
        // The install ran too: game.sh is in the game folder.
        Assert.True(File.Exists(s.Game("game.sh")));
    }
}
