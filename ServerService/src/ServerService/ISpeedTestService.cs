
/*
 * Sets a user group's download and upload speed limits, in kilobytes.
 */
namespace ServerService
{
    public interface ISpeedTestService
    {
        C_NetWorkSpeedSetInUserGroup UserGroupSpeedRestrictionSet(int userGroupId, long? speedDownKbytes, long? speedUpKbytes);
    }
}
