namespace Server.Tests;

/// <summary>
/// Web jobs: hosts, host state, reservations, application library, assets, assistance requests.
/// </summary>
[Collection(WebCollection.Name)]
public sealed class HostsAppsTests(WebFixture web)
{
    [Fact]
    public async Task Host_in_a_group_reads_back_by_id_and_number()
    {
        int deviceId = (await web.PostAsync("api/v2/devices", new { DeviceType = 1, Name = WebFixture.Unique("dev"), HdmiDevice = new { UniqueId = WebFixture.Unique("hdmi") }, IsEnabled = true })).Int("id");
        await web.PutAsync($"api/v2/devices/{deviceId}/disable");
        // The device is created enabled, so reading false here shows the disable took effect.
        Assert.False((await web.GetAsync("api/v2/devices")).Items().Single(device => device.Int("id") == deviceId).Bool("isEnabled"));
        await web.PutAsync($"api/v2/devices/{deviceId}/enable");
        Assert.True((await web.GetAsync("api/v2/devices")).Items().Single(device => device.Int("id") == deviceId).Bool("isEnabled"));

        int groupId = (await web.PostAsync("api/v2/hostgroups", new { Name = WebFixture.Unique("hg") })).Int("id");
        // Random.Next excludes its upper bound, so numbers run from 1000 to 99999; a random one
        // keeps the lookups by number below unambiguous.
        int number = Random.Shared.Next(1000, 100000);
        int hostId = await CreateHostAsync(number, groupId, "AA-BB-CC-00-11-22");

        var host = await web.GetAsync($"api/v2/hosts/{hostId}");
        Assert.Equal(groupId, host.Int("hostGroupId"));
        Assert.Equal("AA-BB-CC-00-11-22", host["hostComputer"].Str("macAddress"));
        // Lookup by number returns an array, and Single requires exactly one host to have this
        // number.
        Assert.Equal(hostId, (await web.GetAsync($"api/hosts/number/{number}")).AsArray().Single().Int("id"));
        Assert.Equal(hostId, (await web.GetAsync($"api/v2/hosts?hostName={host.Str("name")}")).Items().Single().Int("id"));

        // An update keeps the host's creation time and stamps its own.
        var created = await web.GetAsync($"api/hosts/{hostId}");
        // The host is written back unchanged, so only the server's timestamps can differ.
        await web.PutAsync("api/v2/hosts", host);
        var updated = await web.GetAsync($"api/hosts/{hostId}");
        Assert.Equal(created["createdTime"].GetValue<DateTime>(), updated["createdTime"].GetValue<DateTime>());
        // Greater or equal allows a modification stamped in the same tick as creation.
        Assert.True(updated["modifiedTime"].GetValue<DateTime>() >= created["createdTime"].GetValue<DateTime>());
    }

    [Fact]
    public async Task Lock_and_out_of_order_reach_the_host_state()
    {
        int hostId = await CreateHostAsync(Random.Shared.Next(1000, 100000));

        await web.PostAsync($"api/hosts/{hostId}/lock/true");
        await web.PostAsync($"api/hosts/{hostId}/orderstate/true");
        var host = await web.GetAsync($"api/v2/hosts/{hostId}");
        Assert.True(host.Bool("isLocked"));
        Assert.True(host.Bool("isOutOfOrder"));

        await web.PostAsync($"api/hosts/{hostId}/lock/false");
        Assert.False((await web.GetAsync($"api/v2/hosts/{hostId}")).Bool("isLocked"));
        // Locking and marking out of order leave no active user session.
        Assert.Empty((await web.GetAsync("api/usersessions/active")).AsArray());
    }

    [Fact]
    public async Task Reservation_keeps_host_user_and_status()
    {
        int userId = await web.CreateMemberAsync();
        int hostId = await CreateHostAsync(Random.Shared.Next(1000, 100000));
        // Three days ahead at 18:00, kept to compare against the stored date.
        var date = DateTime.Today.AddDays(3).AddHours(18);
        int id = (await web.PostAsync("api/v2/reservations", new { UserId = userId, Date = date, Duration = 90, Status = 0, Hosts = new[] { new { HostId = hostId } } })).Int("id");

        // A user joins the reservation the URL names while it is new, a host while it is active.
        int guestId = await web.CreateMemberAsync();
        int otherHostId = await CreateHostAsync(Random.Shared.Next(1000, 100000));
        await web.PutAsync($"api/reservations/{id}/users/{guestId}");
        await web.PostAsync($"api/reservations/{id}/status/3");
        await web.PutAsync($"api/reservations/{id}/hosts/{otherHostId}");

        var reservation = await web.GetAsync($"api/v2/reservations/{id}");
        Assert.Equal(90, reservation.Int("duration"));
        Assert.Equal(userId, reservation.Int("userId"));
        // The date must come back exactly as sent.
        Assert.Equal(date, reservation["date"].GetValue<DateTime>());
        Assert.Contains(reservation["hosts"].AsArray(), host => host.Int("hostId") == hostId);
        Assert.Contains(reservation["hosts"].AsArray(), host => host.Int("hostId") == otherHostId);
        Assert.Contains(reservation["users"].AsArray(), user => user.Int("userId") == guestId);

        // The host leaves the active reservation, the user the pending one.
        await web.DeleteAsync($"api/reservations/{id}/hosts/{otherHostId}");
        // Status 1 is set between the two removals because, as the comment above says, the user
        // leaves while the reservation is pending.
        await web.PostAsync($"api/reservations/{id}/status/1");
        await web.DeleteAsync($"api/reservations/{id}/users/{guestId}");
        reservation = await web.GetAsync($"api/v2/reservations/{id}");
        Assert.DoesNotContain(reservation["hosts"].AsArray(), host => host.Int("hostId") == otherHostId);
        Assert.DoesNotContain(reservation["users"].AsArray(), user => user.Int("userId") == guestId);

        // A reservation added with an extra user links that user.
        int addedId = (await web.PutAsync($"api/reservations?UserId={userId}&Date={date.AddDays(1):s}&Duration=30&Users[0].UserId={guestId}")).GetValue<int>();
        Assert.Contains((await web.GetAsync($"api/v2/reservations/{addedId}"))["users"].AsArray(), user => user.Int("userId") == guestId);

        await web.PostAsync($"api/reservations/{id}/status/2");
        // Status read back alone must give 2.
        Assert.Equal(2, (await web.GetAsync($"api/reservations/{id}/status")).GetValue<int>());
    }

    [Fact]
    public async Task Application_with_executable_and_rating()
    {
        int categoryId = (await web.PostAsync("api/v2/applicationcategories", new { Name = WebFixture.Unique("cat") })).Int("id");
        int publisherId = (await web.PostAsync("api/v2/applicationenterprises", new { Name = WebFixture.Unique("pub") })).Int("id");
        string title = WebFixture.Unique("game");
        int appId = (await web.PostAsync("api/v2/applications", new { Title = title, ApplicationCategoryId = categoryId, PublisherId = publisherId, ReleaseDate = new DateTime(2020, 1, 1) })).Int("id");
        int exeId = (await web.PostAsync("api/v2/applicationexecutables", new { ApplicationId = appId, Caption = "Play", ExecutablePath = "c:\\games\\game.exe" })).Int("id");

        var app = await web.GetAsync($"api/v2/applications/{appId}");
        Assert.Equal(title, app.Str("title"));
        Assert.Equal(publisherId, app.Int("publisherId"));
        Assert.Equal(appId, (await web.GetAsync($"api/v2/applicationexecutables/{exeId}")).Int("applicationId"));

        int userId = await web.CreateMemberAsync();
        await web.PutAsync($"api/users/{userId}/app/{appId}/rating/4");
        // A single rating of 4 makes the average exactly 4.
        Assert.Equal(4, (await web.GetAsync($"api/apps/{appId}/rating/average")).GetValue<double>());
        // The app must show rating 4 in all three listings, not just one.
        foreach (string infos in new[] { "infos", "infos/top/rating", "infos/top/use" })
            Assert.Contains((await web.GetAsync($"api/apps/{infos}")).AsArray(), info => info.Int("appId") == appId && info.Int("rating") == 4);
    }

    [Fact]
    public async Task Asset_of_a_type_reads_back()
    {
        int typeId = (await web.PostAsync("api/v2/assettypes", new { Name = WebFixture.Unique("console") })).Int("id");
        string number = WebFixture.Unique("n");
        int assetId = (await web.PostAsync("api/v2/assets", new { AssetTypeId = typeId, Number = number, Tag = "PS", IsEnabled = true })).Int("id");

        var asset = await web.GetAsync($"api/v2/assets/{assetId}");
        Assert.Equal(typeId, asset.Int("assetTypeId"));
        Assert.Equal(number, asset.Str("number"));
        // Only checks that the transaction list comes back as items.
        Assert.NotNull((await web.GetAsync("api/v2/assettransactions")).Items());
    }

    [Fact]
    public async Task Assistance_request_is_accepted()
    {
        int typeId = (await web.PostAsync("api/v2/assistancerequesttype", new { Title = WebFixture.Unique("help") })).Int("id");
        int hostId = await CreateHostAsync(Random.Shared.Next(1000, 100000));
        int userId = await web.CreateMemberAsync();
        int id = (await web.PostAsync("api/v2/assistancerequest", new { AssistanceRequestTypeId = typeId, HostId = hostId, UserId = userId, Note = "no sound" })).Int("id");

        // A new request starts at status 0 and becomes 1 once accepted.
        Assert.Equal(0, (await web.GetAsync($"api/v2/assistancerequest/{id}")).Int("status"));
        await web.PutAsync($"api/v2/assistancerequest/{id}/accept");

        var request = await web.GetAsync($"api/v2/assistancerequest/{id}");
        Assert.Equal(1, request.Int("status"));
        Assert.Equal("no sound", request.Str("note"));
    }

    /// <summary>
    /// Without a group the host has none; without a MAC it gets a unique one.
    /// </summary>
    private async Task<int> CreateHostAsync(int number, int? groupId = null, string mac = null) =>
        (await web.PostAsync("api/v2/hosts", new
        {
            Name = WebFixture.Unique("pc"),
            Number = number,
            HostGroupId = groupId,
            HostType = 0,
            HostComputer = new { MacAddress = mac ?? WebFixture.UniqueMac(), WindowsName = WebFixture.Unique("WIN") }
        })).Int("id");
}
