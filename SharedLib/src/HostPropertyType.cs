namespace SharedLib
{
    /// <summary>
    /// Runtime properties the server keeps for each host. The client connection paths store
    /// some of them under a second name, which is the same property.
    /// </summary>
    public enum HostPropertyType
    {
        HostId,
        MACAddress,
        IpAddress,
        Hostname,
        ModuleInfo,
        ConnectionId,
        Connected,
        SecurityState,
        MaintenanceState,
        OsInfo,
        IsLocked,
        IsOutOfOrder,
        UpdateState,
        Number,
        IsActive,
        IsMobilePhone,
        HostGroupId,
        Name,
        IconId,
        State,
        MaximumUsers,
        Id = HostId,
        MacAddress = MACAddress,
        Address = IpAddress,
        SystemName = Hostname,
        ProductVersion = ModuleInfo,
        DispatcherId = ConnectionId,
        ClientState = Connected,
        ClientSecurity = SecurityState,
        IsSecurityEnabled = SecurityState,
        Maintenance = MaintenanceState,
        IsMaintenance = MaintenanceState,
        OperatingSystemInfo = OsInfo,
    }
}
