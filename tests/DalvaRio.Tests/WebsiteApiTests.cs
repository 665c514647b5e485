using DalvaRio.Launcher.Core.Api;

namespace DalvaRio.Tests;

[Collection("LauncherSite")]
public sealed class WebsiteApiTests(LauncherSiteFixture site)
{
    [Fact]
    public async Task StatusNewsAndCharactersArrive()
    {
        using var api = new LauncherApiClient(new Uri(site.Url));

        var status = await api.GetStatusAsync();
        Assert.NotNull(status);
        Assert.True(status.LoginOnline && status.GameOnline);
        Assert.Equal(("1.0", 50, "r208022"), (status.Era, status.LevelCap, status.ClientRevision));

        var news = await api.GetNewsAsync(1);
        Assert.Equal("Открытие тестового сервера", Assert.Single(news).Title);
        Assert.Equal(2, (await api.GetNewsAsync(5)).Count);

        var characters = await api.GetCharactersAsync("tester", "secret");
        Assert.Equal([("Тестер", 50), ("Ремесленник", 12)], characters.Select(c => (c.Name, c.Level)));
        Assert.Empty(await api.GetCharactersAsync("tester", "wrong"));
    }

    [Fact]
    public async Task UnreachableSiteGivesNoData()
    {
        using var api = new LauncherApiClient(new Uri($"http://127.0.0.1:{TestData.FreePort()}"));

        Assert.Null(await api.GetStatusAsync());
        Assert.Empty(await api.GetNewsAsync());
        Assert.Empty(await api.GetCharactersAsync("tester", "secret"));
    }
}
