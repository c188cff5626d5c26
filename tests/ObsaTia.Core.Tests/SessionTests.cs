using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Session;
using ObsaTia.Core.Telephony;

namespace ObsaTia.Core.Tests;

public class SessionTests
{
    [Fact]
    public void A_remembered_session_resumes_and_a_cleared_one_does_not()
    {
        var store = new MemoryTokenStore();
        store.Save("tok-1", new MemberInfo { Id = "u-101", Name = "Dilnoza Karimova", Ext = "101" }, new CompanyInfo { Name = "Milano Mebel" });
        using var phone = new FakePhone();
        var api = new OperatorApi(new ApiClient("http://127.0.0.1:9", "test"));

        using var ws = new Workspace(api, store, phone, new AppSettings { Transient = true }, a => a());
        Assert.True(ws.Resume());
        Assert.True(ws.SignedIn);
        Assert.Equal("tok-1", api.Client.Token);
        Assert.Equal(("Dilnoza Karimova", "Milano Mebel"), (ws.Me.Name, ws.Company.Name));

        store.Clear();
        using var fresh = new Workspace(new OperatorApi(new ApiClient("http://127.0.0.1:9", "test")), store, phone, new AppSettings { Transient = true }, a => a());
        Assert.False(fresh.Resume());
        Assert.False(fresh.SignedIn);
    }
}
