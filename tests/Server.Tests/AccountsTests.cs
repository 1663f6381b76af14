using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using MimeKit;

namespace Server.Tests;

/// <summary>
/// Web jobs: tokens, members, groups, self-registration, verification, recovery, agreements, operators.
/// </summary>
[Collection(WebCollection.Name)]
public sealed class AccountsTests(WebFixture web)
{
    [Fact]
    public async Task Operator_token_refreshes_once_and_member_token_is_refused_by_operator_api()
    {
        var first = (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, "api/v2/auth/accesstoken?username=admin&password=admin")).Body["result"];
        // Kept in a variable because the same refresh is sent again below and must then fail.
        string refreshUrl = $"api/v2/auth/accesstoken/refresh?token={first.Str("token")}&refreshToken={first.Str("refreshToken")}";
        var refreshed = (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, refreshUrl)).Body["result"];

        using var operatorClient = Client(refreshed.Str("token"));
        var current = (await WebFixture.SendRawAsync(operatorClient, HttpMethod.Get, "api/v2/operators/current")).Body["result"];
        Assert.Equal("admin", current.Str("username"));
        // Reusing the refresh URL after one successful refresh must be refused, so a refresh pair
        // works once only.
        Assert.Equal(HttpStatusCode.BadRequest, (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, refreshUrl)).Status);

        string username = WebFixture.Unique("tok");
        await web.CreateMemberAsync(username);
        // Members take tokens from the api/user path, not the operator path; the tests sign new
        // members in with secret1.
        var member = (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, $"api/user/v2/auth/accesstoken?username={username}&password=secret1")).Body["result"];
        using var memberClient = Client(member.Str("token"));
        Assert.Equal(HttpStatusCode.OK, (await WebFixture.SendRawAsync(memberClient, HttpMethod.Get, "api/user/v2/assistancerequest/pending/any")).Status);
        // The member token works on the member API but gets Forbidden, not Unauthorized, on the
        // operator API.
        Assert.Equal(HttpStatusCode.Forbidden, (await WebFixture.SendRawAsync(memberClient, HttpMethod.Get, "api/v2/users")).Status);
    }

    [Fact]
    public async Task Member_profile_notes_and_attributes_read_back()
    {
        string username = WebFixture.Unique("w2");
        int id = await web.CreateMemberAsync(username);

        var user = await web.GetAsync($"api/v2/users/{id}");
        Assert.Equal(username, user.Str("username"));
        user["firstName"] = "Renamed";
        await web.PutAsync("api/v2/users", user);
        Assert.Equal("Renamed", (await web.GetAsync($"api/v2/users/{id}")).Str("firstName"));

        await web.PostAsync($"api/v2/users/{id}/notes", new { Text = "late payer", Severity = 0 });
        Assert.Contains((await web.GetAsync($"api/v2/users/{id}/notes")).Items(), note => note.Str("text") == "late payer");

        int attributeId = (await web.PostAsync("api/v2/attributes", new { Name = WebFixture.Unique("attr"), FriendlyName = "Club card" })).Int("id");
        await web.PostAsync($"api/v2/users/{id}/attributes", new { AttributeId = attributeId, Value = "A-17" });
        Assert.Contains((await web.GetAsync($"api/v2/users/{id}/attributes")).Items(), attribute => attribute.Str("value") == "A-17");

        Assert.True((await web.GetAsync($"api/users/username/{username}/exist")).GetValue<bool>());
    }

    [Fact]
    public async Task User_group_keeps_its_disallowed_host_group()
    {
        int hostGroupId = (await web.PostAsync("api/v2/hostgroups", new { Name = WebFixture.Unique("hg") })).Int("id");
        string name = WebFixture.Unique("ug");
        int groupId = (await web.PostAsync("api/v2/usergroups", new { Name = name, PointsMoneyRatio = 1m, PointsTimeRatio = 1m })).Int("id");

        await web.PostAsync($"api/v2/usergroups/{groupId}/disallowedhostgroups", new { HostGroupId = hostGroupId, IsDisallowed = true });

        Assert.Equal(name, (await web.GetAsync($"api/v2/usergroups/{groupId}")).Str("name"));
        Assert.Contains((await web.GetAsync($"api/v2/usergroups/{groupId}/disallowedhostgroups")).Items(), item => item.Int("hostGroupId") == hostGroupId);
    }

    [Fact]
    public async Task Registration_by_email_mails_a_code_and_completes_the_account()
    {
        string email = WebFixture.Unique("reg") + "@test.example";
        var start = await web.PostAsync($"api/registration/email/{email}");
        Assert.Equal(0, start.Int("result"));
        string code = await ReadCodeAsync(email);
        // The mailed code must be as long as the start response says.
        Assert.Equal(start.Int("codeLength"), code.Length);
        // The registration page's check of the mailed code.
        Assert.Equal("true", await web.Anonymous.GetStringAsync($"memberregistration/confirmationcode?token={start.Str("token")}&confirmationCode={code}"));
        // A code with an extra leading character must fail, so the page is not answering true to
        // everything.
        Assert.Equal("false", await web.Anonymous.GetStringAsync($"memberregistration/confirmationcode?token={start.Str("token")}&confirmationCode=x{code}"));

        string username = WebFixture.Unique("reg");
        var complete = await web.PostAsync($"api/registration/complete?token={start.Str("token")}&username={username}&password=secret1&email={email}");
        Assert.Equal(0, complete.Int("result"));
        var member = await web.GetAsync($"api/v2/users/{complete.Int("createdUserId")}");
        Assert.Equal(username, member.Str("username"));
        // The completed account gets a real guid, not Guid.Empty.
        Assert.NotEqual(Guid.Empty, Guid.Parse(member.Str("guid")));
    }

    [Fact]
    public async Task Email_verification_completes_with_the_mailed_code_and_phone_verification_with_the_sms_code()
    {
        string username = WebFixture.Unique("ver");
        int id = await web.CreateMemberAsync(username);
        string email = WebFixture.Unique("ver") + "@test.example";
        var start = await web.PostAsync($"api/v2/verifications/email/{id}/{email}");
        Assert.Equal(0, start.Int("result"));

        string code = await ReadCodeAsync(email);
        Assert.Equal(0, (await web.PostAsync($"api/v2/verifications/email/{start.Str("token")}/{code}/complete")).GetValue<int>());
        Assert.Equal(email, (await web.GetAsync($"api/v2/users/{id}")).Str("email"));

        // The member's own phone verification: the provider decides the delivery, a text provider sends an SMS.
        var member = (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, $"api/user/v2/auth/accesstoken?username={username}&password=secret1")).Body["result"];
        using var memberClient = Client(member.Str("token"));
        // Seven random digits after 7999, e.g. 79991234567, so no earlier message shares the
        // number and Single below finds exactly one.
        string phone = "7999" + Random.Shared.Next(1000000, 10000000);
        var phoneStart = (await WebFixture.SendRawAsync(memberClient, HttpMethod.Post, $"api/user/v2/verifications/mobilephone/{phone}")).Body["result"];
        // The code is the last space-separated word once a trailing period is trimmed: "Your code
        // is 4821." gives "4821".
        string smsCode = web.Sms.Messages.Single(message => message.To == phone).Text.TrimEnd('.').Split(' ')[^1];
        Assert.Equal(0, (await WebFixture.SendRawAsync(memberClient, HttpMethod.Post, $"api/user/v2/verifications/mobilephone/{phoneStart.Str("token")}/{smsCode}/complete")).Body.Int("result"));
        Assert.Equal(phone, (await web.GetAsync($"api/v2/users/{id}")).Str("mobilePhone"));
    }

    [Fact]
    public async Task Password_recovery_by_email_sets_the_new_password()
    {
        string username = WebFixture.Unique("rec");
        int id = await web.CreateMemberAsync(username);
        string email = (await web.GetAsync($"api/v2/users/{id}")).Str("email");

        var start = await web.PostAsync($"api/v2/recovery/password/{username}/email");
        Assert.Equal(0, start.Int("result"));
        string code = await ReadCodeAsync(email);
        // The token and code are checked as a PasswordRecovery pair before they are used to
        // complete.
        Assert.True((await web.GetAsync($"api/v2/tokens/{start.Str("token")}/{code}/PasswordRecovery/valid")).GetValue<bool>());
        Assert.Equal(0, (await web.PostAsync($"api/v2/recovery/password/{start.Str("token")}/{code}/complete?newPassword=changed2")).GetValue<int>());

        Assert.Equal(HttpStatusCode.OK, (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, $"api/user/v2/auth/accesstoken?username={username}&password=changed2")).Status);
        // The old password secret1 must now be refused, so the change replaced it rather than
        // adding a second one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, $"api/user/v2/auth/accesstoken?username={username}&password=secret1")).Status);
    }

    [Fact]
    public async Task Accepted_agreement_leaves_the_pending_list()
    {
        int id = await web.CreateMemberAsync();
        int agreementId = (await web.PostAsync("api/v2/useragreements", new { Name = WebFixture.Unique("terms"), Agreement = "Be nice.", IsEnabled = true, IsRejectable = true })).Int("id");
        // The enabled agreement shows as pending before acceptance, so its absence afterwards
        // comes from the accept.
        Assert.Contains((await web.GetAsync($"api/v2/users/{id}/useragreements/pending")).Items(), item => item.Int("id") == agreementId);

        await web.PutAsync($"api/v2/users/{id}/useragreements/{agreementId}/accept");

        Assert.DoesNotContain((await web.GetAsync($"api/v2/users/{id}/useragreements/pending")).Items(), item => item.Int("id") == agreementId);
    }

    [Fact]
    public async Task New_operator_reads_back_and_signs_in_with_its_password()
    {
        string username = WebFixture.Unique("op");
        int id = (await web.PostAsync("api/v2/operators", new { Username = username, Password = "opsecret", FirstName = "Ann", Email = username + "@test.example" })).Int("id");

        Assert.Equal("Ann", (await web.GetAsync($"api/v2/operators/{id}")).Str("firstName"));
        Assert.Contains((await web.GetAsync("api/v2/operators")).Items(), item => item.Str("username") == username);
        Assert.Equal(HttpStatusCode.OK, (await WebFixture.SendRawAsync(web.Anonymous, HttpMethod.Get, $"api/v2/auth/accesstoken?username={username}&password=opsecret")).Status);
    }

    private HttpClient Client(string token)
    {
        // A fresh client per token keeps the bearer header off the shared anonymous client; the
        // caller disposes it.
        var client = new HttpClient { BaseAddress = web.Anonymous.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>The confirmation code of the last mail to the address (the template shows it in bold).</summary>
    private async Task<string> ReadCodeAsync(string recipient)
    {
        // Mail may arrive after the request returns, so this polls 50 times at 100 ms, about 5
        // seconds in all.
        for (int i = 0; i < 50; i++)
        {
            // The newest matching mail is taken, so an older code to the same address is not read.
            var mail = web.Mail.Messages.LastOrDefault(message => message.To.Contains(recipient));
            if (mail != null)
            {
                var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data)));
                // Only the first bold element in the HTML body is taken as the code.
                return Regex.Match(message.HtmlBody, "<strong>([^<]+)</strong>").Groups[1].Value;
            }
            await Task.Delay(100);
        }
        // Fails the test when no mail to the address turns up in time.
        throw new Xunit.Sdk.XunitException($"No mail to {recipient}.");
    }
}
