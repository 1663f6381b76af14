/*
 * Holds three operations that return file system paths for user data. The first returns a personal
 * file path for the current thread's user and a profile id. The second returns a default personal
 * path from a profile id alone, and the third returns the session user's home Documents path. The
 * two profile operations report a missing profile id as invalid parameters naming that field, and
 * all three turn exceptions into failures.
 */
using System;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class GetProfilePathOperation : IOperationBase, IOperation
    {
        public GetProfilePathOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // The user name comes from the current thread rather than the dispatcher session,
                // unlike GetUserHomePathOperation below.
                if (!Service.Current.TryGetCurrentThreadUserName(out string username))
                {
                    ThrowAccessDenied();
                }

                // The invalid-parameters report names profileId, and the return skips the path
                // lookup.
                if (!TryGetParameterAt(1, out int profileId))
                {
                    RaiseInvalidParams(nameof(profileId));
                    return;
                }

                var path = Service.Current.GetPersonalFilePath(username, profileId);
                RaiseCompleted(path);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }

    /// <summary>
    /// Makes no user check: the default path depends only on the profile id read from index 1.
    /// </summary>
    public class GetDefaultProfilePathOperation : IOperationBase, IOperation
    {
        public GetDefaultProfilePathOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!TryGetParameterAt(1, out int profileId))
                {
                    RaiseInvalidParams(nameof(profileId));
                    return;
                }

                var path = Service.Current.GetDefaultPersonalFilePath(profileId);
                RaiseCompleted(path);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }

    public class GetUserHomePathOperation : IOperationBase, IOperation
    {
        public GetUserHomePathOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!Service.Current.TryGetCurrentSessionUserName(Dispatcher, out string username))
                {
                    ThrowAccessDenied();
                }

                // Only the Documents folder of the session user's home is returned; no request
                // parameter is read.
                var path = Service.Current.GetUserHomePath(username, "Documents", false);
                RaiseCompleted(path);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
