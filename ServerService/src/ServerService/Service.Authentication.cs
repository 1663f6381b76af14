/*
 * Handles login checks for the Service partial class. ReservationPass decides whether a user may
 * log in on a host, based on the reservation running now and the next upcoming one.
 * OperatorAuthenticate reads operator headers and checks credentials, then builds a claims
 * identity and puts it on the current thread. It then finds, restores or creates the register row
 * for the connection's MAC address. UserAuthenticate lets an optional authentication plugin answer
 * first, falls back to the local checks in OnUserAuthenticate, and then calls the plugin's post
 * hook.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;

using CoreLib;

using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;



using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

using SharedLib;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using Gizmo.Web.Hubs;
using IntegrationLib;



namespace ServerService
{
	public partial class Service
	{
		/// <summary>
		/// Checks run in order: an unknown host returns Error before the user is looked up. For a
		/// running reservation, a listed user, the owner or a matching pin passes. Anyone else is
		/// refused unless unblocking is enabled and LoginUnblockTime minutes have passed since the
		/// start. For example, with a 10:00 start and 15 minutes, 10:10 is refused, while 10:20
		/// falls through to the next-reservation check.
		/// </summary>
		private ReservationPassResult ReservationPass(int hostId, int userId, string pin, DefaultDbContext cx)
		{
			ThrowIfContextIsNull(cx);

			if (!cx.Hosts.Any(h => h.Id == hostId))
			{
				return ReservationPassResult.Error;
			}

			if (!cx.UsersMember.Any(u => u.Id == userId))
			{
				return ReservationPassResult.UserNotFound;
			}

			var resCfg = Configuration.Global.Reservation;
			// Both reservation queries use this single instant, truncated to whole seconds.
			DateTime currentTime = InternalDate.Now.WithoutMilliSeconds();

			var res = cx.Reservations
						.Where(reservation => reservation.Status == ReservationStatus.Active)
						.Where(reservation => reservation.Hosts.Any(host => host.HostId == hostId))
						.Where(reservation => reservation.Date <= currentTime && reservation.Date.Value.AddMinutes(reservation.Duration.Value) >= currentTime)
						.Select(reservation => new { reservation.Id, reservation.Pin, reservation.UserId, reservation.Date, Users = reservation.Users.Select(user => user.UserId).ToList() })
						.FirstOrDefault();
			if (res != null)
			{
				if (res.Users.Contains(userId))
				{
					return ReservationPassResult.Success;
				}

				if (res.UserId == userId)
				{
					return ReservationPassResult.Success;
				}

				// The pin match ignores case, and an empty or whitespace pin never matches, even
				// when the reservation's pin is empty.
				if ((!string.IsNullOrWhiteSpace(pin)) && String.Compare(pin, res.Pin, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return ReservationPassResult.Success;
				}

				if (resCfg.EnableLoginUnblock)
				{
					var t = res.Date.Value.AddMinutes(resCfg.LoginUnblockTime);
					if (t > currentTime)
					{
						return ReservationPassResult.UnblockTimeNotPassed;
					}
				}
				else
				{
					// With unblocking disabled, a running reservation shuts out every other user
					// for its whole duration.
					return ReservationPassResult.UnblockTimeNotPassed;
				}
			}

			// Reached when no reservation is running, or when the running one has passed its
			// unlock period. Picks the nearest future reservation on this host, ordered by date.
			var nextRes = cx.Reservations
						.Where(reservation => reservation.Status == ReservationStatus.Active)
						.Where(reservation => reservation.Hosts.Any(host => host.HostId == hostId))
						.Where(reservation => reservation.Date > currentTime)
						.OrderBy(reservation => reservation.Date)
						.Select(reservation => new { reservation.Id, reservation.Pin, reservation.UserId, reservation.Date, Users = reservation.Users.Select(user => user.UserId).ToList() })
						.FirstOrDefault();
			if (nextRes != null)
			{
				if (nextRes.Users.Contains(userId))
				{
					return ReservationPassResult.Success;
				}

				if (nextRes.UserId == userId)
				{
					return ReservationPassResult.Success;
				}

				if ((!string.IsNullOrWhiteSpace(pin)) && String.Compare(pin, nextRes.Pin, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return ReservationPassResult.Success;
				}

				// Logins are blocked during the LoginBlockTime minutes before the next start. With
				// a 14:00 start and 30 minutes, t is 13:30, so 13:40 is refused and 13:20 passes.
				// When blocking is disabled, the method falls through to Success.
				if (resCfg.EnableLoginBlock)
				{
					var t = nextRes.Date.Value.AddMinutes(resCfg.LoginBlockTime * -1);

					if (t <= currentTime)
					{
						return ReservationPassResult.UnblockTimeNotPassed;
					}
				}
			}

			// Reached when neither reservation applies or neither one blocks.
			return ReservationPassResult.Success;
		}

		/// <summary>
		/// This is null unless the thread's principal is a ManagerDispatcherPrincipal, such as the
		/// one OperatorAuthenticate sets.
		/// </summary>
		public ManagerDispatcherPrincipal CurrentManagerPrincipal => Thread.CurrentPrincipal as ManagerDispatcherPrincipal;
		public int? CurrentThreadUserId => Gizmo.DAL.Extenstions.GetCurrentUserId();
		public int? CurrentThreadOperatorId => Gizmo.DAL.Extenstions.GetCurrentOperatorId();

		internal IntegrationLib.AuthResult OperatorAuthenticate(IDictionary authHeaders, IMessageDispatcher dispatcher)
		{
			if (authHeaders == null)
				throw new ArgumentNullException("authHeaders");

			dispatcher.ThrowDispatcherNull();

			string UserName = (authHeaders.Contains("USERNAME")) ? authHeaders["USERNAME"] as string : null;
			string Password = (authHeaders.Contains("PASSWORD")) ? authHeaders["PASSWORD"] as string : null;
			string CONNECTION_MAC_ADDERESS = (authHeaders.Contains("CONNECTION_MAC_ADDERESS")) ? authHeaders["CONNECTION_MAC_ADDERESS"] as string : null;
			string COMPUTER_NAME = (authHeaders.Contains("COMPUTER_NAME")) ? authHeaders["COMPUTER_NAME"] as string : null;

			// A missing username, password, MAC or computer name all give the same InvalidPassword
			// result.
			if (String.IsNullOrWhiteSpace(UserName))
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.InvalidPassword);
			}

			if (String.IsNullOrWhiteSpace(Password))
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.InvalidPassword);
			}

			if (String.IsNullOrWhiteSpace(CONNECTION_MAC_ADDERESS))
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.InvalidPassword);
			}

			if (String.IsNullOrWhiteSpace(COMPUTER_NAME))
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.InvalidPassword);
			}

			var user = UserOperatorGet(UserName);
			if (user == null)
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.NotExisting);
			}

			if (user.IsDisabled || user.IsDeleted)
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.Disabled);
			}

			var cr = CredentialGet(user.Id);

			if (cr == null)
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.DBException);
			}

			// Operators with no stored password are refused here, unlike users in
			// OnUserAuthenticate.
			if ((cr.Password == null) || (!UserCredentialsValid(cr, Password)))
			{
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.WrongPassword);
			}

			// NameIdentifier uses the credential Id, which equals the user Id because
			// CredentialGet filters on cr.Id == userId.
			List<Claim> claims = new List<Claim>()
			{
				new Claim(System.Security.Claims.ClaimTypes.NameIdentifier, cr.Id.ToString()),
				new Claim(System.Security.Claims.ClaimTypes.Name, user.Username),
				new Claim(System.Security.Claims.ClaimTypes.Role, UserRoles.Operator.ToString()),
				new Claim("Manager", "*"),
				new Claim("Operator", "Manage"),
				new Claim("ShiftOption", user.ShiftOptions.ToString())
			};

			if (!string.IsNullOrWhiteSpace(user.Email))
			{
				claims.Add(new Claim(System.Security.Claims.ClaimTypes.Email, user.Email));
			}

			foreach (var item in user.Permissions)
			{
				claims.Add(new Claim(item.Type, item.Value));
			}

			IntegrationLib.ClaimsUserIdentity userIdentity = new IntegrationLib.ClaimsUserIdentity(user.Username, cr.Id, UserRoles.Operator, claims);

			ManagerDispatcherPrincipal result = new ManagerDispatcherPrincipal(dispatcher, userIdentity);
			// The principal is set before the register step, so later code on this thread sees it
			// through CurrentManagerPrincipal.
			Thread.CurrentPrincipal = result;


			Register register = null;
			using (var cx = GetDbNonProxyContext())
			using (var tran = cx.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
			{
				// SingleOrDefault throws if more than one register shares this MAC address.
				register = cx.Registers
					.AsNoTracking()
					.Where(x => x.MacAddress == CONNECTION_MAC_ADDERESS)
					.SingleOrDefault();

				// A soft-deleted register is restored by attaching the untracked row and marking
				// only Name and IsDeleted as modified, so only those columns are written. A live
				// register is left as it is, without committing.
				if ((register != null) && register.IsDeleted)
				{
					register.Name = COMPUTER_NAME;
					register.IsDeleted = false;
					cx.Registers.Attach(register);
					cx.Entry(register).Property(e => e.Name).IsModified = true;
					cx.Entry(register).Property(e => e.IsDeleted).IsModified = true;
					cx.SaveChanges();
					tran.Commit();
				}

				if (register == null)
				{
					// DefaultIfEmpty makes an empty table yield 0, so the first register gets
					// number 1. A negative result, such as -4 when the highest number is -5, is
					// replaced by 1.
					int RegisterNumber = cx.Registers.Select(x => x.Number).DefaultIfEmpty().Max() + 1;
					if (RegisterNumber < 0)
						RegisterNumber = 1;
					register = new Register()
					{
						Name = COMPUTER_NAME,
						MacAddress = CONNECTION_MAC_ADDERESS,
						Number = RegisterNumber,
						CreatedById = userIdentity.UserId
					};
					cx.Registers.Add(register);
					cx.SaveChanges();
					tran.Commit();
				}
			}

			// For a new row, SaveChanges has filled in the generated Id. The Id is stored both on
			// the principal and as a claim.
			result.RegisterId = register.Id;
			userIdentity.AddClaim(new Claim("RegisterId", register.Id.ToString()));

			// Operators are never asked for extra user info.
			return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.Success, userIdentity) { RequiredInfo = default(UserInfoTypes) };
		}

		/// <summary>
		/// A null plugin result means the plugin declined, and the local check runs instead. The
		/// post hook sees whichever result came back, failures included.
		/// </summary>
		internal IntegrationLib.AuthResult UserAuthenticate(IDictionary<string, object> authHeaders, IMessageDispatcher dispatcher = null)
		{
			if (authHeaders == null)
				throw new ArgumentNullException("authHeaders");

			string username = null;
			string password = null;

			if (authHeaders.TryGetValue("USERNAME", out object _username))
			{
				username = _username.ToString();
			}

			if (authHeaders.TryGetValue("PASSWORD", out object _password))
			{
				password = _password?.ToString();
			}

			IntegrationLib.AuthResult ar = null;

			if (AuthenticationPlugin != null)
			{
				ar = AuthenticationPlugin.Authenticate(authHeaders, dispatcher);
			}

			if (ar == null)
			{
				ar = OnUserAuthenticate(username, password);
			}

			OnPostUserAuthenticate(ar, dispatcher);
			return ar;
		}

		private IntegrationLib.AuthResult OnUserAuthenticate(string username, string password)
		{
			// Without a plugin, a missing USERNAME header reaches this point and throws instead of
			// returning a result.
			if (string.IsNullOrWhiteSpace(username))
				throw new ArgumentNullException("username");

			IntegrationLib.LoginResult lr = IntegrationLib.LoginResult.UserDeleted;
			UserInfoTypes requiredUserInfo = default(UserInfoTypes);
			UserMember user;

			// The name is first tried as a mobile phone number, then as a username.
			if (!UserGetByMobilePhone(username, out user))
			{
				user = UserGet(username);
			}

			if (user == null)
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.NotExisting);

			if (user.IsDeleted)
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.UserDeleted);

			if (user.IsDisabled)
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.Disabled);

			var cr = CredentialGet(user.Id);

			if (cr == null)
				return new IntegrationLib.AuthResult(IntegrationLib.LoginResult.DBException);

			// An account with no stored password accepts any password. Otherwise a blank password
			// fails before the hash check.
			bool passwordValid = (cr.Password == null) ||
								 (!string.IsNullOrWhiteSpace(password) && UserCredentialsValid(cr, password));

			lr = passwordValid ? IntegrationLib.LoginResult.Success : IntegrationLib.LoginResult.WrongPassword;

			// Guests never get required-info prompts.
			if (lr == IntegrationLib.LoginResult.Success && !(user is UserGuest))
			{
				if (cr.Password == null)
				{
					// requiredUserInfo starts at the enum's zero value, so the XOR sets
					// SetPassword.
					requiredUserInfo ^= UserInfoTypes.SetPassword;
				}
				if (user.IsPersonalInfoRequested)
				{
					using (var cx = GetDbNonProxyContext())
					{
						// Single throws if the user's group row does not exist.
						var res = cx.UserGroups
							.Where(userGroup => userGroup.Id == user.UserGroupId)
							.Select(userGroup => userGroup.RequiredUserInfo)
							.Single();
						// OR with the group's flags keeps SetPassword if the group also requires
						// it.
						requiredUserInfo |= res;
					}
				}
			}

			// An identity is returned even on WrongPassword; the login result tells the caller the
			// outcome.
			return new IntegrationLib.AuthResult(lr, new IntegrationLib.ClaimsUserIdentity(user.Username, user.Id, UserRoles.User), requiredUserInfo);
		}

		void OnPostUserAuthenticate(IntegrationLib.AuthResult result, IMessageDispatcher dispatcher)
		{
			if (AuthenticationPlugin != null)
			{
				AuthenticationPlugin.PostAuthenticate(result, dispatcher);
			}
		}


		/// <summary>
		/// The no-hash shortcut applies only when both Password and Salt are null: it accepts only
		/// an empty password. Any other case goes to CredentialsIsPasswordValid with the stored
		/// salt and hash.
		/// </summary>
		public bool UserCredentialsValid(UserCredential cr, string password)
		{
			if (cr == null) return false;

			if ((cr.Password == null) && (cr.Salt == null) && string.IsNullOrEmpty(password))
			{
				return true;
			}

			if ((cr.Password == null) && (cr.Salt == null) && (!string.IsNullOrEmpty(password)))
			{
				return false;
			}

			using (var cx = GetDbNonProxyContext())
			{
				return cx.CredentialsIsPasswordValid(password, cr.Salt, cr.Password);
			}
		}

		/// <summary>
		/// The credential is keyed by user id. It is read untracked, so the returned entity stays
		/// detached after the context is disposed.
		/// </summary>
		public UserCredential CredentialGet(int userId)
		{
			using (var cx = GetDbNonProxyContext())
			{
				return cx.Credentials
					.AsNoTracking()
					.FirstOrDefault(cr => cr.Id == userId);
			}
		}
	}
}
