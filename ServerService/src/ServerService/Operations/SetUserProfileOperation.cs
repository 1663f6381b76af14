/*
 * Copies the editable fields from the UserProfileBase at index 1 onto the session user's entity
 * and saves it with UserUpdate. A missing profile raises invalid parameters naming userProfile,
 * and exceptions become failures.
 */
using System;
using Gizmo.DAL.Entities;
using IntegrationLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class SetUserProfileOperation : IOperationBase
    {
        public SetUserProfileOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (TryGetParameterAt(1, out UserProfileBase profile))
                {
                    RaiseStarted();

                    // With no session user nothing is changed, yet the request is still reported
                    // as completed.
                    if (Service.Current.TryGetCurrentSessionUser(Dispatcher, out UserMember user))
                    {
                        user.FirstName = profile.FirstName;
                        user.LastName = profile.LastName;
                        // DateTime.MinValue is stored as a null birth date; any other value is
                        // kept as is.
                        user.BirthDate = profile.BirthDate == DateTime.MinValue ? (DateTime?)null : profile.BirthDate;
                        user.Email = profile.Email;
                        user.Address = profile.Address;
                        user.Phone = profile.Phone;
                        user.MobilePhone = profile.MobilePhone;
                        user.PostCode = profile.PostCode;
                        user.Country = profile.Country;
                        user.Sex = profile.Sex;

                        Service.Current.UserUpdate(user);
                    }

                    RaiseCompleted();
                }
                else
                {
                    RaiseInvalidParams("userProfile");
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
