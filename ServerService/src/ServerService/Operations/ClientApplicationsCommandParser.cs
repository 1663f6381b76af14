/*
 * Maps application-management commands to the operation objects that will serve them. TryParse
 * first rejects any command whose Type is not ApplicationManagement, then switches on the first
 * element of ParamsArray as the sub-command selector. For each recognised selector it stores a new
 * operation built from the same command in cmd.Operation and returns true; the operation is only
 * constructed here, not executed. Unrecognised selectors fall to the default and return false,
 * leaving cmd.Operation untouched.
 */
using System.ComponentModel.Composition;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations;

/// <summary>
/// Exported as ICommandParser so MEF composition can discover this parser through that contract
/// without a direct reference.
/// </summary>
[Export(typeof(ICommandParser))]
public class ClientApplicationsCommandParser : CommandParserBase
{
    public override bool TryParse(IDispatcherCommand cmd)
    {
        // Checking the type first means ParamsArray[0] is only read for application-management
        // commands; other types return false before any indexing.
        if (cmd.Type != CommandType.ApplicationManagement)
        {
            return false;
        }
        // ParamsArray needs at least one element here; an empty one makes the indexer throw
        // instead of returning false.
        switch ((ApplicationManagement)cmd.ParamsArray[0])
        {
            // Get and Post share one operation class; the op is handed the whole command, so any
            // distinction between the two must be made inside it from the command itself.
            case ApplicationManagement.AppRatingGet:
            case ApplicationManagement.AppRatingPost:
                {
                    // Assigning cmd.Operation and then returning true is the pattern every matched
                    // case follows, so Operation is set whenever true is returned.
                    cmd.Operation = new AppRatingOp(cmd);
                    return true;
                }
            // Same pairing as ratings: both statistics selectors build one AppStatOp.
            case ApplicationManagement.AppStatGet:
            case ApplicationManagement.AppStatPost:
                {
                    cmd.Operation = new AppStatOp(cmd);
                    return true;
                }
            // License release and reserve are separate selectors with separate operation classes,
            // unlike the rating and statistics pairs.
            case ApplicationManagement.AppLicenseRelease:
                {
                    cmd.Operation = new LicenseReleaseOperation(cmd);
                    return true;
                }
            case ApplicationManagement.AppLicenseReserve:
                {
                    cmd.Operation = new LicenseReserveOperation(cmd);
                    return true;
                }
            // Container selectors each build their own op; the op is given cmd so it can read its
            // own parameters later.
            case ApplicationManagement.AppContainerGet:
                {
                    cmd.Operation = new AppContainerGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.AppInfoContainerGet:
                {
                    cmd.Operation = new AppInfoContainerGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.AppInfoUserContainerGet:
                {
                    cmd.Operation = new AppInfoUserContainerGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.NewsEntityContainerGet:
                {
                    cmd.Operation = new NewsEntitytContainerGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.LinkGet:
                {
                    cmd.Operation = new AppLinkGetOp(cmd);
                    return true;
                }
            // From here on every selector maps to exactly one operation class, one case per
            // selector.
            case ApplicationManagement.AppExecutionGraphGet:
                {
                    cmd.Operation = new AppExecutionGraphGet(cmd);
                    return true;
                }
            case ApplicationManagement.AppExePersonalFileGet:
                {
                    cmd.Operation = new AppExePersonalFileGet(cmd);
                    return true;
                }
            case ApplicationManagement.AppExePersonalFilesPathGet:
                {
                    cmd.Operation = new AppExePersonalFilePathsGet(cmd);
                    return true;
                }
            case ApplicationManagement.AppExeDeploymentPathGet:
                {
                    cmd.Operation = new AppExeDeploymentPathsGet(cmd);
                    return true;
                }
            case ApplicationManagement.DeploymentGet:
                {
                    cmd.Operation = new DeploymentGet(cmd);
                    return true;
                }
            case ApplicationManagement.PersonalFileGet:
                {
                    cmd.Operation = new PersonalFileGet(cmd);
                    return true;
                }
            case ApplicationManagement.AppExePersonalFileByActivationGet:
                {
                    cmd.Operation = new AppExePersonalFileByActivationGet(cmd);
                    return true;
                }
            // News and feed selectors follow the same pattern of one op per selector.
            case ApplicationManagement.NewsListGet:
                {
                    cmd.Operation = new NewsListGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.NewsGet:
                {
                    cmd.Operation = new NewsGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.FeedsGet:
                {
                    cmd.Operation = new FeedsGetOp(cmd);
                    return true;
                }
            // User-scoped getters come in list and single pairs, for example UserApplicationsGet
            // and UserApplicationGet, and each member of a pair has its own op.
            case ApplicationManagement.UserApplicationEnterprisesGet:
                {
                    cmd.Operation = new UserApplicationEnterprisesGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationEnterpriseGet:
                {
                    cmd.Operation = new UserApplicationEnterpriseGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationCategoriesGet:
                {
                    cmd.Operation = new UserApplicationCategoriesGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationCategoryGet:
                {
                    cmd.Operation = new UserApplicationCategoryGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationsGet:
                {
                    cmd.Operation = new UserApplicationsGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationGet:
                {
                    cmd.Operation = new UserApplicationGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationLinksGet:
                {
                    cmd.Operation = new UserApplicationLinksGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserApplicationLinkGet:
                {
                    cmd.Operation = new UserApplicationLinkGetOp(cmd);
                    return true;
                }
            // Executable and personal-file getters, again as list and single pairs.
            case ApplicationManagement.UserExecutablesGet:
                {
                    cmd.Operation = new UserExecutablesGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserExecutableGet:
                {
                    cmd.Operation = new UserExecutableGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserPersonalFilesGet:
                {
                    cmd.Operation = new UserPersonalFilesGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserPersonalFileGet:
                {
                    cmd.Operation = new UserPersonalFileGetOp(cmd);
                    return true;
                }
            // Popular-item getters: three general lists, then two user-scoped ones.
            case ApplicationManagement.PopularApplicationsGet:
                {
                    cmd.Operation = new PopularApplicationsGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.PopularExecutablesGet:
                {
                    cmd.Operation = new PopularExecutablesGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.PopularProductsGet:
                {
                    cmd.Operation = new PopularProductsGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserPopularApplicationsGet:
                {
                    cmd.Operation = new UserPopularApplicationsGetOp(cmd);
                    return true;
                }
            case ApplicationManagement.UserPopularExecutablesGet:
                {
                    cmd.Operation = new UserPopularExecutablesGetOp(cmd);
                    return true;
                }
            // Any selector value not listed, including one outside the enum's defined members,
            // ends here with false and no operation assigned.
            default:
                return false;
        }
    }
}
