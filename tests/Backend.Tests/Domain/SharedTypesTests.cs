/*
 * Unit tests of shared domain value types: user names and ids parsed from strings, composed server
 * permissions, and events subscription requests grouped by channel. Each test builds its values
 * directly and checks them, with no storage or network.
 */
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using Xunit;

namespace Backend.Tests.Domain;

public class SharedTypesTests
{
    [Fact]
    public void UserName_ParsesDomainAndBareNames_AndRoundTrips()
    {
        // A backslash splits the text into domain and name, and ToString joins them again, so the
        // parse round-trips.
        var withDomain = UserName.Parse(@"CORP\ivanov");
        Assert.Equal("CORP", withDomain.Domain);
        Assert.Equal("ivanov", withDomain.Name);
        Assert.Equal(@"CORP\ivanov", withDomain.ToString());

        // Text with no backslash gets the empty domain, and ToString then prints the bare name
        // with no separator.
        var bare = UserName.Parse("admin");
        Assert.Equal(string.Empty, bare.Domain);
        Assert.Equal("admin", bare.ToString());

        // As these two asserts show, approximate equality ignores case and lets an empty domain
        // match any domain, but two different non-empty domains do not match.
        Assert.True(bare.IsApproximatelyEqual(UserName.Parse(@"CORP\ADMIN")));
        Assert.False(withDomain.IsApproximatelyEqual(UserName.Parse(@"OTHER\ivanov")));
    }

    [Fact]
    public void Ids_ParseFromRouteStrings()
    {
        // A 22-character hex string is accepted in either letter case, since both cases give equal
        // ids; a shorter string and one with a non-hex character are refused.
        Assert.True(VideoServerId.TryCreate("01801019009b54d84dfc46", out var videoId));
        Assert.Equal(VideoServerId.Parse("01801019009B54D84DFC46"), videoId);
        Assert.False(VideoServerId.TryCreate("0180101900", out _));
        Assert.False(VideoServerId.TryCreate("Z1801019009B54D84DFC46", out _));

        var guid = Guid.NewGuid();
        Assert.True(AnalyticsServerId.TryCreate(guid.ToString(), out var analyticsId));
        Assert.Equal(new AnalyticsServerId(guid), analyticsId);
        Assert.False(AnalyticsServerId.TryCreate("not-a-guid", out _));

        // The role id prints back as the same Guid text it was parsed from.
        Assert.True(RoleId.TryParse(guid.ToString(), null, out var roleId));
        Assert.Equal(guid.ToString(), roleId.ToString());
        Assert.False(UserId.TryParse("x", null, out _));
    }

    [Fact]
    public void ServerPermissions_ComposeAllowsWhatEitherRoleAllows()
    {
        var first = new ServerPermissions(new Permissions { CanConnect = true }, default,
            [new ChannelPermissions { CanConnect = true }], AccessLevel.FromUserFriendlyValue(2), 10);
        var second = new ServerPermissions(new Permissions { CanSetup = true }, new Permissions { CanPlayArchive = true },
            [default, new ChannelPermissions { CanControl = true, AudioPermissions = new Permissions { CanConnect = true } }],
            AccessLevel.ZeroLevel, 20);

        // As the asserts show, each flag is ORed, the longer channel list (2 entries) is kept,
        // access level 2 wins over zero and the limit 20 wins over 10.
        var composed = first.Compose(second);

        Assert.True(composed.Server.CanConnect && composed.Server.CanSetup);
        Assert.True(composed.Log.CanPlayArchive);
        Assert.Equal(2, composed.Channels.Count);
        Assert.True(composed.Channels[0].CanConnect);
        Assert.True(composed.Channels[1].CanControl && composed.Channels[1].AudioPermissions.CanConnect);
        Assert.Equal(2, composed.AccessLevelForEvents.ToUserFriendlyValue());
        Assert.Equal(20u, composed.TxLimit);
    }

    [Fact]
    public void EventsSubscribeRequest_GroupsKindsByChannel()
    {
        // A kind repeated on a channel is kept once, so channel 1 ends with fire and smoke (2
        // kinds) and channel 2 with fire alone.
        var request = new EventsSubscribeRequest();
        request.Add(1, new AnalyticsEventKind("fire"));
        request.Add(1, new AnalyticsEventKind("fire"));
        request.Add(1, new AnalyticsEventKind("smoke"));
        request.Add(2, new AnalyticsEventKind("fire"));

        Assert.Equal(2, request.Channels[1].Count);
        Assert.Single(request.Channels[2]);
    }
}
