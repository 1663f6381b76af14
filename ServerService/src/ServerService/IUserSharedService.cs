/*
 * Internal interface that declares no members.
 */
using Gizmo.Server;
using Newtonsoft.Json;
using SharedLib;

namespace ServerService
{
    interface IUserSharedService
    {

    }
}
