using SharedLib;
using SharedLib.Configuration;

public class ConfigurationTests
{
    /// <summary>
    /// Database type 0 defaults to port 3306 and type 1 to 1433. The bind ports stay 44966 and
    /// 44967 either way.
    /// </summary>
    [Theory]
    [InlineData(0, 3306)]
    [InlineData(1, 1433)]
    public void ServiceSettingsDefaultsPickDatabasePortByType(int databaseType, int port)
    {
        var settings = new ServiceSettings { DatabaseType = databaseType };
        settings.SetDefaults();

        Assert.Equal(port, settings.DatabasePort);
        Assert.Equal(44966, settings.BindPort);
        Assert.Equal(44967, settings.ManagerPort);
    }

    [Fact]
    public void NetworkResetReplacesInvalidValuesOnly()
    {
        // A non-IP address, port 0, a port above 65535 and a negative backlog are reset.
        // RegisteredOnly is valid and must survive.
        var network = new ServiceNetworkConfig { BindIpAddress = "bad", BindPort = 0, ManagerBindPort = 70000, BackLog = -1, RegisteredOnly = true };
        network.ResetInvalidProperties();

        Assert.Equal("0.0.0.0", network.BindIpAddress);
        Assert.Equal(44966, network.BindPort);
        Assert.Equal(44967, network.ManagerBindPort);
        Assert.Equal(50, network.BackLog);
        Assert.True(network.RegisteredOnly);
    }

    [Fact]
    public void RootDefaultsCreateEverySectionTheStartReads()
    {
        var root = new ConfigurationRoot();
        root.SetDefaults();

        Assert.Equal(DatabaseType.MySQL, root.Service.Database.DbType);
        Assert.NotNull(root.Global.Network);
        Assert.NotNull(root.Client.Shell);
    }
}
