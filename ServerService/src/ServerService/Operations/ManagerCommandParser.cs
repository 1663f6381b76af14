/*
 * Turns a dispatcher command from the manager side into the server operation object that will
 * carry it out. It reads an operation code from the command and attaches a matching operation
 * instance to the command. The parser is exported through MEF under the ICommandParser contract,
 * so a composition container can offer it without a direct reference to this class. TryParse first
 * rejects any command whose Type is not Manager, then casts the first parameter to
 * ManagerToServiceOpType and switches on it. Every matched case builds one operation from the same
 * command object, stores it in cmd.Operation and returns true; codes with no case reach default
 * and return false. Nothing here runs the operation: the parser only selects and constructs it.
 */
using System;
using System.ComponentModel.Composition;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using ServerService.Operations.Manager;
namespace ServerService.Operations
{
    /// <summary>
    /// Exporting under the ICommandParser contract, rather than the concrete class, is what lets
    /// MEF hand this parser to any import of that contract. Without the attribute the class still
    /// compiles, but a composition container will not offer it. No PartCreationPolicy attribute is
    /// present, so MEF's default policy of Any applies, and whether importers share one instance is
    /// decided on the import side.
    /// </summary>
    [Export(typeof(ICommandParser))]
    public class ManagerCommandParser : CommandParserBase
    {
        /// <summary>
        /// Returns true only when it has attached an operation to cmd. A false result means the
        /// command was not changed, either because it is not a manager command or because its
        /// operation code has no case below. The method reads no state other than cmd and writes
        /// only cmd.Operation, so its result depends only on the command passed in.
        /// </summary>
        public override bool TryParse(IDispatcherCommand cmd)
        {
            // The Type check must stay ahead of the switch. It keeps commands of other kinds from
            // having their first parameter read and cast as a manager operation code, where the
            // same number could mean something unrelated. For example, a command with a different
            // Type returns false here even if ParamsArray[0] happens to hold the same value as
            // LogGet.
            if (cmd.Type != CommandType.Manager)
                return false;
            // Index 0 of ParamsArray carries the operation code, and nothing here checks the
            // parameter count first, so the code relies on callers always supplying that element.
            // The cast runs before any case label is compared, so a failure while reading or
            // casting comes out of TryParse as an exception, not as false. The whole command, not
            // just the code, goes to each constructor, so any further parameters reach the
            // operation through cmd.
            switch ((ManagerToServiceOpType)cmd.ParamsArray[0])
            {
                //#LogSection
                case ManagerToServiceOpType.LogGet:
                    // Worked case: a Manager command whose first parameter is
                    // ManagerToServiceOpType.LogGet lands here. It gets a new LogGetOp built from
                    // that same command, and TryParse returns true without testing any later case.
                    // Each non-default case has this two-step shape, assign cmd.Operation and then
                    // return true, so the return meets C#'s no-fall-through rule. Because of that,
                    // no case can run into the next one.
                    cmd.Operation = new LogGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.LogGetById:
                    // LogGetById is a separate code from LogGet with its own class. The by-id
                    // request and the general query therefore never share a constructor. Because
                    // `new` runs on every call, each command gets its own operation object, and
                    // that object replaces anything already stored in cmd.Operation.
                    cmd.Operation = new LogGetByIdOp(cmd);
                    return true;
                case ManagerToServiceOpType.LogRemove:
                    cmd.Operation = new LogRemoveOp(cmd);
                    return true;

                //#HostSection
                case ManagerToServiceOpType.HostAdd:
                    // Host operations cover add, update, removal, queries, per-host properties, a
                    // set of state changes and endpoint on/off, and each action has its own class.
                    // Adding a host action therefore takes both a new enum value and a new case
                    // here. An enum value without a case reaches default and returns false, so the
                    // command is never given an operation.
                    cmd.Operation = new HostAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostUpdate:
                    cmd.Operation = new HostUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostRemove:
                    cmd.Operation = new HostRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostGet:
                    cmd.Operation = new HostGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostPropertiesGet:
                    cmd.Operation = new HostPropertiesGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostPropertiesSet:
                    cmd.Operation = new HostPropertiesSetOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostPowerStateSet:
                    // The state-change codes end in Set, but the classes they build drop that
                    // word. For example, HostPowerStateSet builds HostPowerStateOp and
                    // HostMaintenanceStateSet builds HostMaintenanceStateOp. When tracing one of
                    // these codes, search for the class name without Set.
                    cmd.Operation = new HostPowerStateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLockStateSet:
                    cmd.Operation = new HostLockStateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostModuleStateSet:
                    cmd.Operation = new HostModuleStateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostOrderStateSet:
                    cmd.Operation = new HostOrderStateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostSecurityStateSet:
                    cmd.Operation = new HostSecurityStateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostMaintenanceStateSet:
                    cmd.Operation = new HostMaintenanceStateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostEndpointTurnOn:
                    // Turning an endpoint on and turning it off are two codes that build two
                    // classes. The parser passes nothing to a constructor except cmd, so on or off
                    // is decided only by which class gets built, not by any argument set here.
                    cmd.Operation = new HostEndpointTurnOnOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostEndpointTurnOff:
                    cmd.Operation = new HostEndpointTurnOffOp(cmd);
                    return true;

                //#UserGroupSection
                case ManagerToServiceOpType.UserGroupGet:
                    // Along with get, add, update and remove, the user group cases include
                    // UserGroupHostDisallowed. As with every case, the parser only selects the
                    // class; nothing in this method looks at hosts or groups.
                    cmd.Operation = new UserGroupGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGroupAdd:
                    cmd.Operation = new UserGroupAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGroupUpdate:
                    cmd.Operation = new UserGroupUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGroupRemove:
                    cmd.Operation = new UserGroupRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGroupHostDisallowed:
                    cmd.Operation = new UserGroupHostDisallowedOp(cmd);
                    return true;

                // The host group and host layout group codes follow the user group codes with no
                // section marker of their own. Their position has no effect: C# chooses a switch
                // case by the matched value, not by its order, so cases can be moved or regrouped
                // without changing which class a code builds.
                case ManagerToServiceOpType.HostGroupGet:
                    cmd.Operation = new HostGroupGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostGroupAdd:
                    cmd.Operation = new HostGroupAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostGroupUpdate:
                    cmd.Operation = new HostGroupUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostGroupRemove:
                    cmd.Operation = new HostGroupRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLayoutGroupGet:
                    cmd.Operation = new HostLayoutGroupGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLayoutGroupAdd:
                    cmd.Operation = new HostLayoutGroupAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLayoutGroupUpdate:
                    cmd.Operation = new HostLayoutGroupUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLayoutGroupRemove:
                    cmd.Operation = new HostLayoutGroupRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLayoutGroupImageSet:
                    // The layout group image has its own set and get codes, separate from
                    // HostLayoutGroupUpdate. Setting the image here builds
                    // HostLayoutGroupImageSetOp and does not go through the update class.
                    cmd.Operation = new HostLayoutGroupImageSetOp(cmd);
                    return true;
                case ManagerToServiceOpType.HostLayoutGroupImageGet:
                    cmd.Operation = new HostLayoutGroupImageGetOp(cmd);
                    return true;

                //#UserSessionSection
                case ManagerToServiceOpType.UserSessionGet:
                    cmd.Operation = new UserSessionGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSessionInfoGet:
                    cmd.Operation = new UserSessionInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSessionOpenInfoGet:
                    // Unlike most classes built in this switch, this one is named without the Op
                    // suffix, so a search for UserSessionOpenInfoGetOp will not find it. The two
                    // codes above it build UserSessionGetOp and UserSessionInfoGetOp, which are
                    // different classes even though the names are close.
                    cmd.Operation = new UserSessionOpenInfoGet(cmd);
                    return true;

                //#NewsFeedSection
                case ManagerToServiceOpType.NewsFeedGet:
                    cmd.Operation = new NewsFeedGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.NewsFeedAdd:
                    cmd.Operation = new NewsFeedAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.NewsFeedRemove:
                    cmd.Operation = new NewsFeedRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.NewsFeedUpdate:
                    cmd.Operation = new NewsFeedUpdateOp(cmd);
                    return true;

                //#FeedSection
                case ManagerToServiceOpType.FeedGet:
                    // NewsFeed and Feed are separate families with separate codes and classes. A
                    // NewsFeed code never builds a Feed operation, and a Feed code never builds a
                    // NewsFeed one, so a change to one family's class does not reach the other
                    // through this parser.
                    cmd.Operation = new FeedGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.FeedAdd:
                    cmd.Operation = new FeedAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.FeedUpdate:
                    cmd.Operation = new FeedUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.FeedRemove:
                    cmd.Operation = new FeedRemoveOp(cmd);
                    return true;

                //#VariableSection
                case ManagerToServiceOpType.VariableGet:
                    // The get, add, update and remove set of codes repeats here for variables, as
                    // it does for many other entities. Each verb is its own enum value, so an
                    // update code cannot reach the add class. The compiler rejects a second case
                    // label with the same constant, which keeps every code mapped to exactly one
                    // class.
                    cmd.Operation = new VariableGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.VariableAdd:
                    cmd.Operation = new VariableAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.VariableUpdate:
                    cmd.Operation = new VariableUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.VariableRemove:
                    cmd.Operation = new VariableRemoveOp(cmd);
                    return true;

                //#TaskSection
                case ManagerToServiceOpType.TaskGet:
                    // Task and ClientTask are parallel families with their own classes.
                    // TaskGetById has a case only on the Task side; this switch has no
                    // ClientTaskGetById case.
                    cmd.Operation = new TaskGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaskGetById:
                    cmd.Operation = new TaskGetByIdOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaskAdd:
                    cmd.Operation = new TaskAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaskUpdate:
                    cmd.Operation = new TaskUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaskRemove:
                    cmd.Operation = new TaskRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.ClientTaskGet:
                    cmd.Operation = new ClientTaskGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ClientTaskAdd:
                    cmd.Operation = new ClientTaskAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.ClientTaskUpdate:
                    cmd.Operation = new ClientTaskUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.ClientTaskRemove:
                    cmd.Operation = new ClientTaskRemoveOp(cmd);
                    return true;

                //#MappingSection
                case ManagerToServiceOpType.MappingGet:
                    cmd.Operation = new MappingGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.MappingAdd:
                    cmd.Operation = new MappingAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.MappingUpdate:
                    cmd.Operation = new MappingUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.MappingRemove:
                    cmd.Operation = new MappingRemoveOp(cmd);
                    return true;

                //#IconSection
                case ManagerToServiceOpType.IconGet:
                    cmd.Operation = new IconGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.IconAdd:
                    cmd.Operation = new IconAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.IconUpdate:
                    cmd.Operation = new IconUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.IconRemove:
                    cmd.Operation = new IconRemoveOp(cmd);
                    return true;

                //#PluginSection
                case ManagerToServiceOpType.PluginLibGet:
                    // Plugin libraries have cases only for get, file listing and update. Any other
                    // plugin-related value of the enum has no case here and returns false.
                    cmd.Operation = new PluginLibGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.PluginLibGetFiles:
                    cmd.Operation = new PluginLibGetFilesOp(cmd);
                    return true;
                case ManagerToServiceOpType.PluginLibUpdate:
                    cmd.Operation = new PluginLibUpdateOp(cmd);
                    return true;

                //#UserSection
                case ManagerToServiceOpType.UserGet:
                    // The user section is the largest group here. It mixes account changes,
                    // sign-in codes and billing-related codes. Each code still maps to exactly one
                    // class, and within this section only UserSetDefaultGroup builds a class whose
                    // name does not follow its code.
                    cmd.Operation = new UserGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAdd:
                    cmd.Operation = new UserAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserUpdate:
                    cmd.Operation = new UserUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserRemove:
                    cmd.Operation = new UserRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserDelete:
                    // UserRemove, UserDelete and UserUnDelete are three distinct codes, each
                    // building its own class. Merging any of them into one case would change which
                    // operation a client's code runs.
                    cmd.Operation = new UserDeleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserUnDelete:
                    cmd.Operation = new UserUnDeleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSetPassword:
                    cmd.Operation = new UserSetPasswordOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserRename:
                    cmd.Operation = new UserRenameOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSetEmail:
                    cmd.Operation = new UserSetEmailOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSetGroup:
                    // UserSetGroup and UserSetDefaultGroup are different codes with different
                    // classes. The parser does not map one onto the other.
                    cmd.Operation = new UserSetGroupOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSetPicture:
                    cmd.Operation = new UserSetPictureOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGetPicture:
                    cmd.Operation = new UserGetPictureOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserCredentialsValid:
                    // Checking credentials has a code of its own, separate from UserLogin. A
                    // credential check builds UserCredentialsValidOp and never builds the login
                    // class.
                    cmd.Operation = new UserCredentialsValidOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserNegativeBalanceEnable:
                    cmd.Operation = new UserNegativeBalanceEnableOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserLogin:
                    // Login, guest login and logout are three codes with three classes.
                    // UserGuestReserve and UserLoginInfoGet further down are separate again, so no
                    // sign-in path here shares a constructor with another.
                    cmd.Operation = new UserLoginOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGuestLogin:
                    cmd.Operation = new UserGuestLoginOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserLogout:
                    cmd.Operation = new UserLogoutOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSetDefaultGroup:
                    // UserSetDefaultGroup is served by UserMoveOp. The class name does not follow
                    // the enum name, so look for UserMoveOp when tracing this code.
                    cmd.Operation = new UserMoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserDisable:
                    cmd.Operation = new UserDisableOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserSetSmartCard:
                    cmd.Operation = new UserSetSmartCardOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGuestReserve:
                    cmd.Operation = new UserGuestReserveOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserPersonalInfoRequest:
                    cmd.Operation = new UserPersonalInfoRequestOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserBillingOptionSet:
                    cmd.Operation = new UserBillingOptionSetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserLoginInfoGet:
                    cmd.Operation = new UserLoginInfoGetOp(cmd);
                    return true;

                //#NoteSection
                case ManagerToServiceOpType.UserNoteGet:
                    // The note add, update and remove classes carry no Op suffix, unlike
                    // UserNoteGetOp above them. Searches for UserNoteAddOp and the like will not
                    // find them.
                    cmd.Operation = new UserNoteGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserNoteAdd:
                    cmd.Operation = new UserNoteAdd(cmd);
                    return true;
                case ManagerToServiceOpType.UserNoteUpdate:
                    cmd.Operation = new UserNoteUpdate(cmd);
                    return true;
                case ManagerToServiceOpType.UserNoteRemove:
                    cmd.Operation = new UserNoteRemove(cmd);
                    return true;

                //#UserOperator
                case ManagerToServiceOpType.UserOperatorGet:
                    // Operator accounts are a separate family from the user cases above, with
                    // their own delete and set-password codes. A UserSetPassword code never builds
                    // UserOperatorSetPasswordOp, and UserOperatorSetPassword never builds
                    // UserSetPasswordOp.
                    cmd.Operation = new UserOperatorGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserOperatorAdd:
                    cmd.Operation = new UserOperatorAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserOperatorUpdate:
                    cmd.Operation = new UserOperatorUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserOperatorRemove:
                    cmd.Operation = new UserOperatorRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserOperatorDelete:
                    cmd.Operation = new UserOperatorDeleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserOperatorSetPassword:
                    cmd.Operation = new UserOperatorSetPasswordOp(cmd);
                    return true;

                //#EnterpriseSection
                case ManagerToServiceOpType.AppEnterpriseGet:
                    cmd.Operation = new AppEnterpriseGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppEnterpriseAdd:
                    cmd.Operation = new AppEnterpriseAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppEnterpriseUpdate:
                    cmd.Operation = new AppEnterpriseUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppEnterpriseRemove:
                    cmd.Operation = new AppEnterpriseRemoveOp(cmd);
                    return true;

                //#AppGroupSection
                case ManagerToServiceOpType.AppGroupGet:
                    cmd.Operation = new AppGroupGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGroupAdd:
                    cmd.Operation = new AppGroupAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGroupUpdate:
                    cmd.Operation = new AppGroupUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGroupRemove:
                    cmd.Operation = new AppGroupRemoveOp(cmd);
                    return true;

                //#SecurityProfileSection
                case ManagerToServiceOpType.SecurityProfileGet:
                    cmd.Operation = new SecurityProfileGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.SecurityProfileAdd:
                    cmd.Operation = new SecurityProfileAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.SecurityProfileUpdate:
                    cmd.Operation = new SecurityProfileUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.SecurityProfileRemove:
                    // The assignment and the return share one line here. The effect is the same as
                    // in the two-line cases, so this can be reformatted without changing
                    // behaviour.
                    cmd.Operation = new SecurityProfileRemoveOp(cmd); return true;

                //#DeploymentSection
                case ManagerToServiceOpType.DeploymentGet:
                    // Besides get, add, update and remove, deployment has two extra lookup codes:
                    // dependent apps, and lookup by app executable. This parser adds nothing to
                    // the command, so whatever names the app or executable has to travel in the
                    // command's parameters.
                    cmd.Operation = new DeploymentGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeploymentAdd:
                    cmd.Operation = new DeploymentAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeploymentUpdate:
                    cmd.Operation = new DeploymentUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeploymentRemove:
                    cmd.Operation = new DeploymentRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeploymentGetDependentApp:
                    cmd.Operation = new DeploymentGetDependentAppOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeploymentGetByAppExe:
                    cmd.Operation = new DeploymentGetByAppExeOp(cmd);
                    return true;

                //#LicensePersonalFileSection
                case ManagerToServiceOpType.PersonalFileGet:
                    cmd.Operation = new PersonalFileGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.PersonalFileAdd:
                    cmd.Operation = new PersonalFileAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.PersonalFileUpdate:
                    cmd.Operation = new PersonalFileUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.PersonalFileRemove:
                    cmd.Operation = new PersonalFileRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.PersonalFileGetDependentApp:
                    // Personal files and licenses each have their own GetDependentApp code and
                    // class. The two lookups are never routed to one shared operation.
                    cmd.Operation = new PersonalFileGetDependentAppOp(cmd);
                    return true;
                //#LicenseSection
                case ManagerToServiceOpType.LicenseGet:
                    cmd.Operation = new LicenseGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.LicenseAdd:
                    cmd.Operation = new LicenseAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.LicenseUpdate:
                    cmd.Operation = new LicenseUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.LicenseRemove:
                    cmd.Operation = new LicenseRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.LicenseGetDependentApp:
                    cmd.Operation = new LicenseGetDependentAppOp(cmd);
                    return true;

                //#SetupSection
                case ManagerToServiceOpType.ConfiurationGet:
                    // Setup covers reading and writing configuration, listing languages and skins,
                    // and fetching the system license. The enum member and the class for
                    // configuration reading share the same spelling, so search with the name
                    // exactly as it appears here.
                    cmd.Operation = new ConfiurationGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ConfigurationSet:
                    cmd.Operation = new ConfigurationSetOp(cmd);
                    return true;
                case ManagerToServiceOpType.LanguagesGet:
                    cmd.Operation = new LanguagesGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.SkinsGet:
                    cmd.Operation = new SkinsGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.SystemLicenseGet:
                    cmd.Operation = new SystemLicenseGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.SystemLicenseGetV2:
                    // SystemLicenseGet and SystemLicenseGetV2 are separate codes that build
                    // separate classes. Both stay routable side by side, and a client picks one by
                    // the code it sends.
                    cmd.Operation = new SystemLicenseGetV2Op(cmd);
                    return true;

                //#AppSection
                case ManagerToServiceOpType.AppGet:
                    // The app family has the widest set of read codes: plain, without executables,
                    // executables with deployment, by usage, as a graph, image and statistics.
                    // Each is a separate code, so the client chooses the kind of result by the
                    // code it sends; this method reads no flag to decide.
                    cmd.Operation = new AppGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGetWithoutExe:
                    cmd.Operation = new AppGetWithoutExeOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppExeGetWithDeployment:
                    cmd.Operation = new AppExeGetWithDeploymentOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGetByUsage:
                    cmd.Operation = new AppGetByUsageOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGetGraph:
                    cmd.Operation = new AppGetGraphOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppAdd:
                    cmd.Operation = new AppAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppUpdate:
                    cmd.Operation = new AppUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppGetImage:
                    cmd.Operation = new AppGetImageOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppMove:
                    cmd.Operation = new AppMoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppRemove:
                    cmd.Operation = new AppRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppRename:
                    cmd.Operation = new AppRenameOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppStatGet:
                    cmd.Operation = new AppStatGetOp(cmd);
                    return true;

                //#AppCategorySection
                case ManagerToServiceOpType.AppCategoryGet:
                    // AppCategoryMove and AppMove above are distinct codes. Moving a category and
                    // moving an app build different classes.
                    cmd.Operation = new AppCategoryGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppCategoryAdd:
                    cmd.Operation = new AppCategoryAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppCategoryUpdate:
                    cmd.Operation = new AppCategoryUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppCategoryRemove:
                    cmd.Operation = new AppCategoryRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.AppCategoryMove:
                    cmd.Operation = new AppCategoryMoveOp(cmd);
                    return true;

                //#MonetaryUnitSection
                case ManagerToServiceOpType.MonetaryUnitAdd:
                    cmd.Operation = new MonetaryUnitAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.MonetaryUnitUpdate:
                    cmd.Operation = new MonetaryUnitUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.MonetaryUnitRemove:
                    cmd.Operation = new MonetaryUnitRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.MonetaryUnitGet:
                    cmd.Operation = new MonetaryUnitGetOp(cmd);
                    return true;

                //#TaxSection
                case ManagerToServiceOpType.TaxAdd:
                    cmd.Operation = new TaxAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaxUpdate:
                    cmd.Operation = new TaxUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaxRemove:
                    cmd.Operation = new TaxRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.TaxGet:
                    cmd.Operation = new TaxGetOp(cmd);
                    return true;

                //#PaymentMethodSection
                case ManagerToServiceOpType.PaymentMethodGet:
                    cmd.Operation = new PaymentMethodGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.PaymentMethodAdd:
                    cmd.Operation = new PaymentMethodAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.PaymentMethodUpdate:
                    cmd.Operation = new PaymentMethodUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.PaymentMethodRemove:
                    cmd.Operation = new PaymentMethodRemoveOp(cmd);
                    return true;

                //#ProductGroupSection
                case ManagerToServiceOpType.ProductGroupGet:
                    cmd.Operation = new ProductGroupGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductGroupAdd:
                    cmd.Operation = new ProductGroupAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductGroupUpdate:
                    cmd.Operation = new ProductGroupUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductGroupRemove:
                    cmd.Operation = new ProductGroupRemoveOp(cmd);
                    return true;
                //#ProductSection
                case ManagerToServiceOpType.ProductGet:
                    cmd.Operation = new ProductGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductGetBasic:
                    // ProductGetBasic and ProductUpdateBasic are separate codes from ProductGet
                    // and ProductUpdate, each with its own class. The parser does not fall back
                    // from one to the other.
                    cmd.Operation = new ProductGetBasicOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductAdd:
                    cmd.Operation = new ProductAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductUpdate:
                    cmd.Operation = new ProductUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductUpdateBasic:
                    cmd.Operation = new ProductUpdateBasicOp(cmd);
                    return true;
                case ManagerToServiceOpType.ProductPrioritySet:
                    // ProductPrioritySet has a class of its own instead of going through
                    // ProductUpdate.
                    cmd.Operation = new ProductPrioritySetOp(cmd);
                    return true;
                //#BillProfileOp
                case ManagerToServiceOpType.BillProfileGet:
                    cmd.Operation = new BillProfileGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.BillProfileAdd:
                    cmd.Operation = new BillProfileAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.BillProfileUpdate:
                    cmd.Operation = new BillProfileUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.BillProfileRemove:
                    cmd.Operation = new BillProfileRemoveOp(cmd);
                    return true;

                //#DepositSection
                case ManagerToServiceOpType.DepositPaymentGet:
                    // Deposits have codes for payments, transactions, adding, withdrawing,
                    // balance, transaction info and voiding. Each maps to its own class, so a
                    // withdrawal code can only build DepositWithdrawOp.
                    cmd.Operation = new DepositPaymentGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.DepositTransactionGet:
                    cmd.Operation = new DepositTransactionGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.DepositAdd:
                    cmd.Operation = new DepositAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.DepositWithdraw:
                    cmd.Operation = new DepositWithdrawOp(cmd);
                    return true;
                case ManagerToServiceOpType.DepositBalanceGet:
                    cmd.Operation = new DepositBalanceGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.DepositTransactionInfoGet:
                    // The name is qualified relative to ServerService, so it resolves to the class
                    // in ServerService.Operations.Manager. This case keeps building that class
                    // even if another imported namespace also declares a
                    // DepositTransactionInfoGetOp.
                    cmd.Operation = new Operations.Manager.DepositTransactionInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.DepositVoid:
                    cmd.Operation = new DepositVoidOp(cmd);
                    return true;

                //#PointsSection
                case ManagerToServiceOpType.PointsGetBalance:
                    // The points section has a single balance code. Other points actions have no
                    // case here and return false.
                    cmd.Operation = new PointsGetBalanceOp(cmd);
                    return true;

                //# StockSection
                case ManagerToServiceOpType.StockTransationGet:
                    cmd.Operation = new StockTransactionGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.StockGet:
                    // StockGet and StockLogicalGet are separate reads. StockAdd, StockRemove and
                    // StockSet are three more codes with three classes. The parser does no stock
                    // arithmetic itself; it only selects the class.
                    cmd.Operation = new StockGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.StockLogicalGet:
                    cmd.Operation = new StockLogicalGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.StockAdd:
                    cmd.Operation = new StockAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.StockRemove:
                    cmd.Operation = new StockRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.StockSet:
                    cmd.Operation = new StockSetOp(cmd);
                    return true;
                //#SettingSection
                case ManagerToServiceOpType.SettingGet:
                    // Settings have a get code and a set code. Whatever setting is meant has to
                    // come from the command's own parameters, because only cmd reaches each
                    // constructor.
                    cmd.Operation = new SettingGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.SettingSet:
                    cmd.Operation = new SettingSetOp(cmd);
                    return true;

                //#Attribute
                case ManagerToServiceOpType.AttributeGet:
                    // Attribute definitions and user attribute values are two groups.
                    // AttributeGet, AttributeAdd, AttributeUpdate and AttributeRemove build the
                    // definition classes, and the UserAttribute codes build the per-user classes.
                    cmd.Operation = new AttributeGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AttributeAdd:
                    cmd.Operation = new AttributeAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AttributeUpdate:
                    cmd.Operation = new AttributeUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AttributeRemove:
                    cmd.Operation = new AttributeRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAttributeGet:
                    cmd.Operation = new UserAttributeGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAttributeGetValue:
                    cmd.Operation = new UserAttributeGetValueOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAttributeSetValue:
                    cmd.Operation = new UserAttributeSetValueOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAttributeRemoveValue:
                    // The UserAttributeRemoveValue code builds UserAttributeRemoveOp, whose name
                    // drops Value. Search for that class name when tracing this code.
                    cmd.Operation = new UserAttributeRemoveOp(cmd);
                    return true;

                //#EntitysSection
                case ManagerToServiceOpType.EntityMarkDeleted:
                    // The names of EntityMarkDeleted and EntityCount do not tie them to one entity
                    // family. The command is passed on unchanged, so which entity they act on has
                    // to come from the command's parameters.
                    cmd.Operation = new EntityMarkDeletedOp(cmd);
                    return true;
                case ManagerToServiceOpType.EntityCount:
                    cmd.Operation = new EntityCountOp(cmd);
                    return true;
                //#PresetTimeSale
                case ManagerToServiceOpType.PresetTimeSaleGet:
                    cmd.Operation = new PresetTimeSaleGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleAdd:
                    cmd.Operation = new PresetTimeSaleAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleUpdate:
                    cmd.Operation = new PresetTimeSaleUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleRemove:
                    cmd.Operation = new PresetTimeSaleRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleMoneyGet:
                    // The money variants of preset time sales have their own four codes and
                    // classes, parallel to the plain PresetTimeSale set above. A plain code never
                    // builds a Money class.
                    cmd.Operation = new PresetTimeSaleMoneyGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleMoneyAdd:
                    cmd.Operation = new PresetTimeSaleMoneyAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleMoneyUpdate:
                    cmd.Operation = new PresetTimeSaleMoneyUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.PresetTimeSaleMoneyRemove:
                    cmd.Operation = new PresetTimeSaleMoneyRemoveOp(cmd);
                    return true;

                //Charges
                case ManagerToServiceOpType.ChargeUsageSessionInvoiceActiveGet:
                    // The charge codes carry a Charge prefix that the class names drop. For
                    // example, ChargeUsageSessionInvoiceActiveGet builds
                    // UsageSessionInvoiceActiveOp and ChargeUserCloseBalanceInvoiceGet builds
                    // UserCloseBalanceOp. Search by the shorter class name when tracing one of
                    // these codes.
                    cmd.Operation = new UsageSessionInvoiceActiveOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeUserCloseBalanceInvoiceGet:
                    cmd.Operation = new UserCloseBalanceOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeUserProductTimeGet:
                    cmd.Operation = new UserProductTimeGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeUserBalanceGet:
                    // The Manager prefix resolves relative to ServerService.Operations, so this
                    // builds ServerService.Operations.Manager.UserBalanceGetOp. The qualification
                    // keeps it unambiguous if another imported namespace declares the same class
                    // name.
                    cmd.Operation = new Manager.UserBalanceGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeUserMoneyForTimeGet:
                    cmd.Operation = new UserMoneyForTimeGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeUserTimeForMoneyGet:
                    cmd.Operation = new UserTimeForMoneyGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderGet:
                    // Product orders have separate codes for get, open info, invoice, cancel,
                    // accept, complete and line state update. Each step of an order builds its own
                    // class, and nothing here checks whether a step is allowed for an order's
                    // current state.
                    cmd.Operation = new ProductOrderGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderOpenInfoGet:
                    cmd.Operation = new ProductOrderOpenInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderInvoice:
                    cmd.Operation = new ProductOrderInvoiceOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderCancel:
                    cmd.Operation = new ProductOrderCancelOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderAccept:
                    cmd.Operation = new ProductOrderAcceptOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderComplete:
                    cmd.Operation = new ProductOrderCompleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.ChargeProductOrderLineUpdateState:
                    cmd.Operation = new ProductOrderLineUpdateStateOp(cmd);
                    return true;
                //Invoice
                case ManagerToServiceOpType.InvoiceGet:
                    // Invoice payments and refunds are read through their own codes.
                    // InvoicePaymentAdd and InvoiceVoid build their own classes, apart from the
                    // deposit voiding above.
                    cmd.Operation = new InvoiceGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.InvoicePaymentGet:
                    cmd.Operation = new InvoicePaymentGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.InvoicePaymentAdd:
                    cmd.Operation = new InvoicePaymentAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.InvoiceRefundGet:
                    cmd.Operation = new InvoiceRefundGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.InvoiceVoid:
                    cmd.Operation = new InvoiceVoidOp(cmd);
                    return true;

                //#Module
                case ManagerToServiceOpType.ModuleGet:
                    // ModuleGet builds ManagerModuleInfoGetOp. The client and server variants
                    // build ClientModuleInfoGetOp and ServerModuleInfoGetOp, so each of the three
                    // module codes has its own class.
                    cmd.Operation = new ManagerModuleInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ModuleClientInfoGet:
                    cmd.Operation = new ClientModuleInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ModuleServerInfoGet:
                    cmd.Operation = new ServerModuleInfoGetOp(cmd);
                    return true;

                //IncomeSection
                case ManagerToServiceOpType.RegisterGetShift:
                    // In the register cases the enum names include Shift and the class names do
                    // not: RegisterGetShift builds RegisterGetOp, RegisterAddOrUpdateShift builds
                    // RegisterAddOp, and RegisterUpdateShift builds RegisterUpdateOp.
                    cmd.Operation = new RegisterGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.RegisterAddOrUpdateShift:
                    cmd.Operation = new RegisterAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.RegisterUpdateShift:
                    cmd.Operation = new RegisterUpdateOp(cmd);
                    return true;

                case ManagerToServiceOpType.RegisterGetCurrent:
                    // This class and several shift classes below are named without the Op suffix.
                    // The blank lines between these cases are layout only and do not affect
                    // matching.
                    cmd.Operation = new RegisterGetCurrent(cmd);
                    return true;

                case ManagerToServiceOpType.ShiftInfoGet:
                    cmd.Operation = new ShiftInfoGetOp(cmd);
                    return true;

                case ManagerToServiceOpType.ShiftStart:
                    // ShiftStart and ShiftEnd are separate codes with separate classes. The parser
                    // keeps no record of shifts, so it neither checks nor enforces any order
                    // between start and end.
                    cmd.Operation = new ShiftStartOp(cmd);
                    return true;

                case ManagerToServiceOpType.ShiftEnd:
                    cmd.Operation = new ShiftEndOp(cmd);
                    return true;

                case ManagerToServiceOpType.ShiftGetActiveRegister:
                    // The class names ShiftGetActiveRegsiter and ShiftGetActive, used exactly as
                    // written here, carry no Op suffix. A search for the enum name with Op added
                    // will not find them.
                    cmd.Operation = new ShiftGetActiveRegsiter(cmd);
                    return true;

                case ManagerToServiceOpType.ShiftGetActive:
                    cmd.Operation = new ShiftGetActive(cmd);
                    return true;

                case ManagerToServiceOpType.ShiftLock:
                    // ShiftLock and ShiftUnLock each build their own class. As with start and end,
                    // this method does not track lock state between calls.
                    cmd.Operation = new ShiftLockOp(cmd);
                    return true;
                case ManagerToServiceOpType.ShiftUnLock:
                    cmd.Operation = new ShiftUnLockOp(cmd);
                    return true;
                case ManagerToServiceOpType.ShiftSummaryGet:
                    cmd.Operation = new ShiftSummaryGet(cmd);
                    return true;
                case ManagerToServiceOpType.ShiftReportGet:
                    cmd.Operation = new ShiftReportGet(cmd);
                    return true;
                case ManagerToServiceOpType.SaleSummaryReportGet:
                    // SaleSummaryReportGet, SaleReportGet and UserGeneralReportGet sit in the same
                    // section as the shift summary and shift report codes, and each builds its own
                    // class.
                    cmd.Operation = new SaleSummaryReportGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.SaleReportGet:
                    cmd.Operation = new SaleReportGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserGeneralReportGet:
                    cmd.Operation = new UserGeneralReportGetOp(cmd);
                    return true;

                //WakeOnLan
                case ManagerToServiceOpType.WakeOnLan:
                    // Wake-on-LAN has a single code. The parser only builds WakeOnLanOp, and which
                    // host is meant has to come from the command's parameters.
                    cmd.Operation = new WakeOnLanOp(cmd);
                    return true;

                //Asset
                case ManagerToServiceOpType.AssetCategoryGet:
                    // The AssetCategory codes build classes named AssetType, for example
                    // AssetCategoryGet builds AssetTypeGetOp. Search for the AssetType names when
                    // tracing these four codes.
                    cmd.Operation = new AssetTypeGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetCategoryAdd:
                    cmd.Operation = new AssetTypeAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetCategoryUpdate:
                    cmd.Operation = new AssetTypeUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetCategoryRemove:
                    cmd.Operation = new AssetTypeRemoveOp(cmd); return true;
                case ManagerToServiceOpType.AssetGet:
                    cmd.Operation = new AssetGetOp(cmd); return true;
                //#Add Asset
                case ManagerToServiceOpType.AssetAdd:
                    cmd.Operation = new AssetAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetUpdate:
                    cmd.Operation = new AssetUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetRemove:
                    cmd.Operation = new AssetRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetCheckIn:
                    cmd.Operation = new AssetCheckInOp(cmd);
                    return true;
                //# User CheckInOp
                case ManagerToServiceOpType.AssetCheckInByUser:
                    // Check-in by user is a separate code from the plain AssetCheckIn above, with
                    // its own class. The parser never chooses between the two itself; the client's
                    // code decides which one runs.
                    cmd.Operation = new AssetCheckInByUserOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetCheckOut:
                    cmd.Operation = new AssetCheckOutOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetInfoGet:
                    cmd.Operation = new AssetInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetCheckoutInfoGet:
                    cmd.Operation = new AssetCheckoutInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssetTransactionGet:
                    cmd.Operation = new AssetTransactionGetOp(cmd); return true;

                //#LicenseReservationUtil
                case ManagerToServiceOpType.LicenseReservationGet:
                    // License reservations have two read codes, one for reservations and one for
                    // key reservation info. Each builds its own class.
                    cmd.Operation = new LicenseReservationGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.LicenseKeyReservationInfoGet:
                    cmd.Operation = new LicenseKeyReservationInfoGetOp(cmd);
                    return true;

                //#UsageSessionInfoGet 
                case ManagerToServiceOpType.UsageSessionInfoGet:
                    // UsageSessionInfoGet is distinct from UserSessionInfoGet in the user session
                    // section. The two codes build different classes despite their close names.
                    cmd.Operation = new UsageSessionInfoGetOp(cmd);
                    return true;
                //#Print Report
                case ManagerToServiceOpType.XReportPrint:
                    // The print classes put Print first: XReportPrint builds PrintXReportOp and
                    // ZReportPrint builds PrintZReportOp.
                    cmd.Operation = new PrintXReportOp(cmd);
                    return true;
                case ManagerToServiceOpType.ZReportPrint:
                    cmd.Operation = new PrintZReportOp(cmd); return true;
                // # Payment provider op
                case ManagerToServiceOpType.PaymentProviderMetadataGet:
                    // Payment provider metadata and SMS provider metadata are read through
                    // separate codes and classes. Neither one reaches the other.
                    cmd.Operation = new PaymentProviderMetadataGetOp(cmd);
                    return true;
                //#Sms provider adds
                case ManagerToServiceOpType.SmsProviderMetadataGet:
                    cmd.Operation = new SmsProviderMetadataGetOp(cmd);
                    return true;
                // Store Option Ops ( Read + Write )
                case ManagerToServiceOpType.StoreOptionsRead:
                    // Store options have a read code and a write code, each with its own class.
                    cmd.Operation = new StoreOptionsReadOp(cmd);
                    return true;
                case ManagerToServiceOpType.StoreOptionsWrite:
                    cmd.Operation = new StoreOptionsWriteOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAgreementGet:
                    // The Manager prefix pins this to
                    // ServerService.Operations.Manager.UserAgreementGetOp. The create, update,
                    // delete and reset-states cases that follow use plain names.
                    cmd.Operation = new Manager.UserAgreementGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAgreementCreate:
                    cmd.Operation = new UserAgreementCreateOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAgreementUpdate:
                    cmd.Operation = new UserAgreementUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAgreementDelete:
                    cmd.Operation = new UserAgreementDeleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.UserAgreementResetStates:
                    cmd.Operation = new UserAgreementResetStatesOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestTypesGet:
                    // Only the get case is namespace-qualified. The create, update and delete
                    // codes use the plural Types in their enum names but build classes named with
                    // the singular Type, such as AssistanceRequestTypeCreateOp.
                    cmd.Operation = new Manager.AssistanceRequestTypesGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestTypesCreate:
                    cmd.Operation = new AssistanceRequestTypeCreateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestTypesUpdate:
                    cmd.Operation = new AssistanceRequestTypeUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestTypesDelete:
                    cmd.Operation = new AssistanceRequestTypeDeleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestsGet:
                    cmd.Operation = new AssistanceRequestsGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestAccept:
                    cmd.Operation = new AssistanceRequestAcceptOp(cmd);
                    return true;
                case ManagerToServiceOpType.AssistanceRequestReject:
                    cmd.Operation = new AssistanceRequestRejectOp(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLineAddUser:
                    // The class for adding a user to the waiting line is named WaitingLineAddUser,
                    // without the Op suffix used by the other waiting line classes.
                    cmd.Operation = new WaitingLineAddUser(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLineRemoveUser:
                    cmd.Operation = new WaitingLineRemoveUserOp(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLineMoveTo:
                    cmd.Operation = new WaitingLineMoveToOp(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLineInfoGet:
                    cmd.Operation = new WaitingLineInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLineGet:
                    cmd.Operation = new WaitingLineGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLineAddOrUpdate:
                    cmd.Operation = new WaitingLineAddOrUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.WaitingLinePrioritiesSet:
                    cmd.Operation = new WaitingLinePrioritiesSetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ReservationAdd:
                    // Every reservation case names its class through Operations.Manager. Within
                    // namespace ServerService.Operations this resolves to
                    // ServerService.Operations.Manager, which keeps the five reservation classes
                    // unambiguous.
                    cmd.Operation = new Operations.Manager.ReservationAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.ReservationStatusSet:
                    cmd.Operation = new Operations.Manager.ReservationStatusSetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ReservationInfoGet:
                    cmd.Operation = new Operations.Manager.ReservationInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ReservationGet:
                    cmd.Operation = new Operations.Manager.ReservationGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.ReservationUpdate:
                    cmd.Operation = new Operations.Manager.ReservationUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.RegisterTransactionInfoGet:
                    // Register transaction info and register transaction add are placed after the
                    // reservation cases, away from the other register codes. Case order has no
                    // effect, so moving them would not change behaviour.
                    cmd.Operation = new RegisterTransactionInfoGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.RegisterTransactionAdd:
                    cmd.Operation = new RegisterTransactionAddOp(cmd);
                    return true;


                #region Device
                case ManagerToServiceOpType.DeviceGet:
                    // The region only groups these lines for the editor and does not change how
                    // the switch matches. DeviceGet and DeviceHostGet are separate reads that
                    // build separate classes.
                    cmd.Operation = new DeviceGetOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeviceHostGet:
                    cmd.Operation = new DeviceHostGetOp(cmd);
                    return true;

                case ManagerToServiceOpType.DeviceCreate:
                    cmd.Operation = new DeviceCreateOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeviceUpdate:
                    cmd.Operation = new DeviceUpdateOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeviceHostAdd:
                    // Adding and removing a device's host link use their own codes, apart from
                    // DeviceCreate, DeviceUpdate and DeviceDelete.
                    cmd.Operation = new DeviceHostAddOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeviceHostRemove:
                    cmd.Operation = new DeviceHostRemoveOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeviceDelete:
                    cmd.Operation = new DeviceDeleteOp(cmd);
                    return true;
                case ManagerToServiceOpType.DeviceEnable:
                    cmd.Operation = new DeviceEnableOp(cmd);
                    return true;
                case ManagerToServiceOpType.DevicePower:
                    cmd.Operation = new DeviceDisableOp(cmd);
                    return true;
                #endregion
                default:
                    // This is the only path that returns false after the Type check has passed. It
                    // covers any ManagerToServiceOpType value without a case above, and any number
                    // cast from ParamsArray[0] that matches no listed value. cmd.Operation is left
                    // untouched on this path.
                    return false;
            }
        }
    }
}
