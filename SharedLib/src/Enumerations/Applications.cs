namespace SharedLib
{
    using System;

    /// <summary>
    /// Modes of an application.
    /// </summary>
    [Flags]
    public enum ApplicationModes
    {
        None = 0,
        Game = 1,
        Application = 2,
        Utility = 4,
        Settings = 8,
        SinglePlayer = 16,
        Multiplayer = 32,
        Online = 64,
        FreeToPlay = 128,
        RequiresSubscription = 256,
        FreeTrial = 512,
        SplitScreenMultiPlayer = 1024,
        CoOpLan = 2048,
        CoOpOnline = 4096,
        OneTimePurchase = 8192,
    }

    /// <summary>
    /// Options of an executable.
    /// </summary>
    [Flags]
    public enum ExecutableOptionType
    {
        None = 0,
        AutoLaunch = 1,
        MonitorChildren = 2,
        MultiRun = 4,
        KillChildren = 8,
        QuickLaunch = 16,
        ShellExecute = 32,
        IgnoreConcurrentExecutionLimit = 64,
    }

    /// <summary>
    /// When a task of an executable runs.
    /// </summary>
    [Flags]
    public enum ExecutableTaskActivationType
    {
        None = 0,
        PreLaunch = 1,
        PreDeploy = 2,
        PostTermination = 4,
        PreLicenseManagement = 8,
    }

    /// <summary>
    /// Options of a personal user file.
    /// </summary>
    [Flags]
    public enum PersonalUserFileOptionType
    {
        None = 0,
        CleanUpDestination = 1,
        StoreSpace = 2,
        IncludeSubDirectories = 4,
    }

    /// <summary>
    /// Kind of a personal user file.
    /// </summary>
    public enum PersonalUserFileType
    {
        File,
        Directory,
        Registered,
    }

    /// <summary>
    /// Kind of a task.
    /// </summary>
    public enum TaskType
    {
        Process,
        Junction,
        Notification,
        Script,
        TaskProcess = Process,
        TaskJunction = Junction,
        TaskNotification = Notification,
        TaskScript = Script,
    }

    /// <summary>
    /// Options of a process task.
    /// </summary>
    [Flags]
    public enum TaskProcessOptionType
    {
        None = 0,
        Wait = 1,
        NoWindow = 2,
        CreateOnServerStart = 4,
        WaitToFinish = Wait,
    }

    /// <summary>
    /// Options of a junction task.
    /// </summary>
    [Flags]
    public enum TaskJunctionOptionType
    {
        None = 0,
        DeleteDestination = 1,
        CreateOnServerStart = 2,
    }

    /// <summary>
    /// Options of a notification task.
    /// </summary>
    [Flags]
    public enum TaskNotificationOptionType
    {
        None = 0,
        Wait = 1,
        ReplaceExist = 2,
    }

    /// <summary>
    /// Options of a deployment.
    /// </summary>
    [Flags]
    public enum DeployOptionType
    {
        None = 0,
        NoCache = 1,
    }

    /// <summary>
    /// Settings a host group overrides.
    /// </summary>
    [Flags]
    public enum GroupOverrides
    {
        None = 0,
        ApplicationGroup = 1,
        SecurityProfile = 2,
        AgeRating = 4,
        OverrideApplicationGroups = ApplicationGroup,
        OverrideSecurityProfile = SecurityProfile,
        OverrideAgeRating = AgeRating,
    }

    /// <summary>
    /// Modules an item applies to.
    /// </summary>
    [Flags]
    public enum ModuleScopes
    {
        None = 0,
        Server = 1,
        Client = 2,
        Manager = 4,
        All = 7,
    }

    /// <summary>
    /// Age rating system.
    /// </summary>
    public enum AgeRatingType
    {
        None,
        PEGI,
        USK,
        FSK,
    }

    /// <summary>
    /// Window mode a program starts in.
    /// </summary>
    public enum RunMode
    {
        Normal,
        Minimized,
        Maximized,
        Hidden,
    }

    /// <summary>
    /// How licenses are reserved.
    /// </summary>
    public enum LicenseReservationType
    {
        Any,
        All,
    }
}
