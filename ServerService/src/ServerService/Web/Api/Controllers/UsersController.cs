/*
 * Exposes user-account operations over HTTP as thin actions that mostly forward route and query
 * values to the shared Service and copy the returned data-layer entities into API model objects.
 * Most reads go through Service methods. The filtered user list, the attributes, a single app
 * rating and the per-user app statistics instead open a database context directly, run an Entity
 * Framework Core query and materialize it before the context is disposed. Time-sale endpoints go
 * through two private helpers that validate the amount and map the resulting invoice with
 * InvoiceToDTO. The controller keeps no state of its own between requests.
 */
using Gizmo.DAL.Contexts;
using IntegrationLib;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers.Models;
using SharedLib;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ServerService.Web.Api.Controllers
{
	/// <summary>
	/// Declares these actions as API version 1.0 for ASP.NET API versioning.
	/// </summary>
	[ApiVersion("1.0")]
	public class UsersController : Gizmo.Server.Web.Api.Controllers.SecuredControllerWithServiceBase
	{
		/// <summary>
		/// Nothing is stored here; the Service passed to the base class is what every action below
		/// reaches, directly or through a private helper.
		/// </summary>
		public UsersController(Service service) : base(service)
		{
		}
		/// <summary>
		/// Lists users matching an optional filter. Each filter property left null drops its
		/// condition, so an empty filter returns every user, deleted and disabled ones included.
		/// UserGroupId = 3 with the rest null returns all users of group 3, whatever their deleted
		/// or disabled flags.
		/// </summary>
		[HttpGet]
		public IEnumerable<UserMember> Get([FromQuery] UserFilter filter)
		{
			using (var db = Service.Database.GetDbContext())
			{
				// The Where is translated to SQL, and ToList runs it while the context is still
				// open. AsNoTracking skips change tracking because nothing is saved back.
				var data = db.UsersMember
					.AsNoTracking()
					.Include(x => x.Attributes)
					.Where(a => (!filter.UserGroupId.HasValue || filter.UserGroupId.Value == a.UserGroupId) &&
					(!filter.IsDeleted.HasValue || filter.IsDeleted.Value == a.IsDeleted) &&
					(!filter.IsDisabled.HasValue || filter.IsDisabled.Value == a.IsDisabled))
						.ToList();

				// The copy into UserMember runs in memory over the already materialized list.
				var result =
				data.Select(a => new UserMember
				{
					Id = a.Id,
					Username = a.Username,
					Email = a.Email,
					UserGroupId = a.UserGroupId,
					IsNegativeBalanceAllowed = a.IsNegativeBalanceAllowed,
					IsPersonalInfoRequested = a.IsPersonalInfoRequested,
					BillingOptions = a.BillingOptions,
					EnableDate = a.EnableDate,
					DisabledDate = a.DisabledDate,
					FirstName = a.FirstName,
					LastName = a.LastName,
					BirthDate = a.BirthDate,
					Address = a.Address,
					City = a.City,
					Country = a.Country,
					PostCode = a.PostCode,
					Phone = a.Phone,
					MobilePhone = a.MobilePhone,
					Sex = a.Sex,
					IsDeleted = a.IsDeleted,
					IsDisabled = a.IsDisabled,
					Guid = a.Guid,
					SmartCardUID = a.SmartCardUID,
					Identification = a.Identification,

					CreatedById = a.CreatedById,
					CreatedTime = a.CreatedTime,

					ModifiedById = a.ModifiedById,
					ModifiedTime = a.ModifiedTime,
				}).ToList();
				return result;

			}
		}

		/// <summary>
		/// Looks a user up by name through Service.UserGet and copies the entity field by field. An
		/// unknown name yields a null result rather than a 404 status.
		/// </summary>
		[HttpGet]
		[Route("{username}/username")]
		public ServerService.Web.Api.Controllers.Models.UserMember GetByUserName([Required] string username)
		{
			var d = Service.UserGet(username);
			if (d == null)
				return null;

			// Copies the same field set as the Get list projection and GetById, so a field added
			// to UserMember must be copied in all three places.
			var du = new ServerService.Web.Api.Controllers.Models.UserMember
			{
				Id = d.Id,
				Username = d.Username,
				Email = d.Email,
				UserGroupId = d.UserGroupId,
				IsNegativeBalanceAllowed = d.IsNegativeBalanceAllowed,
				IsPersonalInfoRequested = d.IsPersonalInfoRequested,
				BillingOptions = d.BillingOptions,
				EnableDate = d.EnableDate,
				DisabledDate = d.DisabledDate,
				FirstName = d.FirstName,
				LastName = d.LastName,
				BirthDate = d.BirthDate,
				Address = d.Address,
				City = d.City,
				Country = d.Country,
				PostCode = d.PostCode,
				Phone = d.Phone,
				MobilePhone = d.MobilePhone,
				Sex = d.Sex,
				IsDeleted = d.IsDeleted,
				IsDisabled = d.IsDisabled,
				Guid = d.Guid,
				SmartCardUID = d.SmartCardUID,
				Identification = d.Identification,

				CreatedById = d.CreatedById,
				CreatedTime = d.CreatedTime,
				ModifiedById = d.ModifiedById,
				ModifiedTime = d.ModifiedTime,
			};
			return du;
		}

		/// <summary>
		/// Numeric counterpart of GetByUserName; the :int constraint keeps non-numeric segments
		/// from reaching this action.
		/// </summary>
		[HttpGet]
		[Route("{userId:int}")]
		public ServerService.Web.Api.Controllers.Models.UserMember GetById(int userId)
		{
			var d = Service.UserGet(userId);
			if (d == null)
				return null;

			var du = new ServerService.Web.Api.Controllers.Models.UserMember
			{
				Id = d.Id,
				Username = d.Username,
				Email = d.Email,
				UserGroupId = d.UserGroupId,
				IsNegativeBalanceAllowed = d.IsNegativeBalanceAllowed,
				IsPersonalInfoRequested = d.IsPersonalInfoRequested,
				BillingOptions = d.BillingOptions,
				EnableDate = d.EnableDate,
				DisabledDate = d.DisabledDate,
				FirstName = d.FirstName,
				LastName = d.LastName,
				BirthDate = d.BirthDate,
				Address = d.Address,
				City = d.City,
				Country = d.Country,
				PostCode = d.PostCode,
				Phone = d.Phone,
				MobilePhone = d.MobilePhone,
				Sex = d.Sex,
				IsDeleted = d.IsDeleted,
				IsDisabled = d.IsDisabled,
				Guid = d.Guid,
				SmartCardUID = d.SmartCardUID,
				Identification = d.Identification,
				CreatedById = d.CreatedById,
				CreatedTime = d.CreatedTime,
				ModifiedById = d.ModifiedById,
				ModifiedTime = d.ModifiedTime,
			};
			return du;
		}

		[HttpGet]
		[Route("{username}/userid")]
		public int? GetUserId(string username)
		{
			// Passes the nullable id from Service.UserIdGet straight through.
			return Service.UserIdGet(username);
		}

		/// <summary>
		/// Creation parameters are bound from the query string, and the int from UserCrateAsync is
		/// wrapped into ActionResult&lt;int&gt; by implicit conversion.
		/// </summary>
		[HttpPut]
		public async Task<ActionResult<int>> AddAsync([FromQuery] UserAddParameters user)
		{
			return await Service.UserCrateAsync(user);
		}

		/// <summary>
		/// Returns the Service task without awaiting it, so the request completes when that task
		/// does and any exception surfaces through it.
		/// </summary>
		[HttpPost]
		public Task UpdateAsync([FromQuery] UserUpdateParameters user)
		{
			return Service.UserUpdateAsync(user);
		}

		[HttpDelete]
		[Route("{userId:int}")]
		public void Delete(int userId)
		{
			Service.UserDelete(userId);
		}

		/// <summary>
		/// The [action] token is replaced by the method name, giving the route
		/// {userId}/Username/{newUsername}.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/[action]/{newUsername}")]
		public void Username(int userId, string newUsername)
		{
			Service.UserRename(userId, newUsername);
		}

		/// <summary>
		/// Here [action] expands to Undelete, so the route is {userId}/Undelete.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/[action]")]
		public void Undelete(int userId)
		{
			Service.UserUndelete(userId);
		}

		/// <summary>
		/// This action and ExistById below both call Service.UserExist(int). They differ only in
		/// route shape: ExistById takes the id from a catch-all segment after exist/.
		/// </summary>
		[HttpGet]
		[Route("{userId:int}/exist")]
		public bool ExistByIdFirst(int userId)
		{
			return Service.UserExist(userId);
		}

		[HttpGet]
		[Route("exist/{*userId}")]
		public bool ExistById(int userId)
		{
			return Service.UserExist(userId);
		}

		/// <summary>
		/// Takes the name from the path. ExistByUsername below has no userName parameter in its
		/// template, so it reads the name from the query string instead.
		/// </summary>
		[HttpGet]
		[Route("username/{userName}/exist")]
		public bool ExistByUsernameWithRoute(string userName)
		{
			return Service.UserExist(userName);
		}

		[HttpGet]
		[Route("username/exist")]
		public bool ExistByUsername([Required] string userName)
		{
			return Service.UserExist(userName);
		}

		/// <summary>
		/// Both email checks call Service.UserEmailExist and take the address from a path segment;
		/// only the position of the segment differs.
		/// </summary>
		[HttpGet]
		[Route("email/{userEmail}/exist")]
		public bool EmailExistWithRoute(string userEmail)
		{
			return Service.UserEmailExist(userEmail);
		}

		[HttpGet]
		[Route("email/exist/{userEmail}")]
		public bool EmailExist([Required] string userEmail)
		{
			return Service.UserEmailExist(userEmail);
		}

		/// <summary>
		/// LoginNamExistWithRoute reads the name from the path and LoginNameExist from the query
		/// string; both call Service.UserLoginExist.
		/// </summary>
		[HttpGet]
		[Route("loginname/{loginName}/exist")]
		public bool LoginNamExistWithRoute(string loginName)
		{
			return Service.UserLoginExist(loginName);
		}

		[HttpGet]
		[Route("loginname/exist")]
		public bool LoginNameExist([Required] string loginName)
		{
			return Service.UserLoginExist(loginName);
		}

		/// <summary>
		/// Passes the new password from the path to Service.UserPasswordSet, together with a fixed
		/// true third argument.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/password/{newPassword}")]
		public void SetPassword(int userId, string newPassword)
		{
			Service.UserPasswordSet(userId, newPassword, true);
		}

		/// <summary>
		/// Reuses SetPassword with a null password, so Service.UserPasswordSet receives null and
		/// true for this user.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/password/reset")]
		public void ResetPassword(int userId)
		{
			SetPassword(userId, null);
		}

		[HttpPost]
		[Route("{userId:int}/email/{newEmail}")]
		public void SetEmail(int userId, string newEmail)
		{
			Service.UserEmailSet(userId, newEmail);
		}

		[HttpPost]
		[Route("{userId:int}/usergroup/{newUserGroupId:int}")]
		public void SetGroup(int userId, int newUserGroupId)
		{
			Service.UserGroupSet(userId, newUserGroupId);
		}

		[HttpPost]
		[Route("{userId:int}/logout")]
		public void Logout(int userId)
		{
			Service.UserLogout(userId);
		}

		/// <summary>
		/// Returns the IntegrationLib.LoginResult from Service.UserLogin unchanged.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/login/{hostId:int}")]
		public IntegrationLib.LoginResult Login(int userId, int hostId)
		{
			return Service.UserLogin(userId, hostId);
		}

		[HttpGet]
		[Route("{userId:int}/lastlogin")]
		public DateTime? GetLastLogin(int userId)
		{
			// The last login and logout times are nullable DateTime values passed through from the
			// Service as they are.
			return Service.GetLastUserLogin(userId);
		}

		[HttpGet]
		[Route("{userId:int}/lastlogout")]
		public DateTime? GetLastLogout(int userId)
		{
			return Service.GetLastUserLogout(userId);
		}

		[HttpGet]
		[Route("{userId:int}/loginstate")]
		public LoginState GetLoginState(int userId)
		{
			return Service.GetUserLoginState(userId);
		}

		/// <summary>
		/// Finds the host the user is logged on to and converts it into the matching API model
		/// subtype. Returns null when Service.GetLoggedOnHostEntry returns none.
		/// </summary>
		[HttpGet]
		[Route("{userId:int}/currentHost")]
		public Models.Host GetLoggedInHost(int userId)
		{
			var hostEntry = Service.GetLoggedOnHostEntry(userId);

			if (hostEntry == null)
				return null;

			Models.Host host = null;

			// The subtype is chosen first so its own fields can be set. The shared fields below
			// are then written once on whichever instance was created, and an entry of any other
			// type becomes a plain Models.Host carrying only those shared fields.
			if (hostEntry is Gizmo.DAL.Entities.HostEndpoint endpoint)
			{
				host = new Models.HostEndpoint();
				((Models.HostEndpoint)host).MaximumUsers = endpoint.MaximumUsers;
			}

			else if (hostEntry is Gizmo.DAL.Entities.HostComputer computer)
			{
				host = new Models.HostComputer();
				((Models.HostComputer)host).Hostname = computer.Hostname;
				((Models.HostComputer)host).MACAddress = computer.MACAddress;
			}
			else
				host = new Models.Host();

			host.Id = hostEntry.Id;
			host.Number = hostEntry.Number;
			host.Name = hostEntry.Name;
			host.HostGroupId = hostEntry.HostGroupId;
			host.State = hostEntry.State;
			host.IconId = hostEntry.IconId;
			host.IsDeleted = hostEntry.IsDeleted;
			host.CreatedById = hostEntry.CreatedById;
			host.CreatedTime = hostEntry.CreatedTime;
			host.ModifiedById = hostEntry.ModifiedById;
			host.ModifiedTime = hostEntry.ModifiedTime;

			return host;
		}

		[HttpGet]
		[Route("{userId:int}/currentHostId")]
		public ActionResult<int?> GetLoggedInHostId(int userId)
		{
			// The nullable id converts implicitly to ActionResult<int?>.
			return Service.GetLoggedOnHostId(userId);
		}

		/// <summary>
		/// Adds a deposit through Service.DepositAdd, with amount and payment method taken from the
		/// route, and copies the resulting payment record. A null result is returned as null.
		/// </summary>
		[HttpPut]
		[Route("{userId:int}/deposit/{amount:decimal}/{paymentMethodId:int}")]
		public DepositPayment DepositAdd(int userId, decimal amount, int paymentMethodId)
		{
			var d = Service.DepositAdd(userId, amount, paymentMethodId);

			if (d == null)
				return null;

			return new DepositPayment
			{
				Id = d.Id,
				DepositTransactionId = d.DepositTransactionId,
				PaymentId = d.PaymentId,
				UserId = d.UserId,
				ShiftId = d.ShiftId,
				RegisterId = d.RegisterId,

				CreatedById = d.CreatedById,
				CreatedTime = d.CreatedTime,
				ModifiedById = d.ModifiedById,
				ModifiedTime = d.ModifiedTime,
			};
		}

		/// <summary>
		/// Withdraws through Service.DepositWithdraw with -1 as its fixed third argument, and
		/// returns the transaction record rather than a payment record.
		/// </summary>
		[HttpDelete]
		[Route("{userId:int}/deposit/{amount:decimal}")]
		public DepositTransaction DepositRemove(int userId, decimal amount)
		{
			var d = Service.DepositWithdraw(userId, amount, -1);

			if (d == null)
				return null;

			// CreatedById is nullable on this entity and is sent as 0 when unset.
			return new DepositTransaction
			{
				Id = d.Id,
				Type = d.Type,
				Amount = d.Amount,
				Balance = d.Balance,
				IsVoided = d.IsVoided,
				UserId = d.UserId,
				ShiftId = d.ShiftId,
				RegisterId = d.RegisterId,

				CreatedById = d.CreatedById ?? 0,
				CreatedTime = d.CreatedTime,

				ModifiedById = d.ModifiedById,
				ModifiedTime = d.ModifiedTime,
			};
		}

		[HttpGet]
		[Route("{userId:int}/points")]
		public int PointsGet(int userId)
		{
			return Service.PointsBalanceGet(userId);
		}
		/// <summary>
		/// Awards points by user id with the Awarded type. The same Service.PointsTransaction call
		/// with Redeemed backs the redeem actions below.
		/// </summary>
		[HttpPut]
		[Route("{userId:int}/points/{amount:int}")]
		public PointTransaction PointsAward(int userId, int amount)
		{
			var d = Service.PointsTransaction(userId, amount, SharedLib.LoyalityPointsTransactionType.Awarded);

			if (d == null)
				return null;

			return new PointTransaction
			{
				Id = d.Id,
				Type = d.Type,
				Amount = d.Amount,
				Balance = d.Balance,
				IsVoided = d.IsVoided,
				UserId = d.UserId,
				ShiftId = d.ShiftId,
				RegisterId = d.RegisterId,

				CreatedById = d.CreatedById,
				CreatedTime = d.CreatedTime,

				ModifiedById = d.ModifiedById,
				ModifiedTime = d.ModifiedTime,
			};
		}

		/// <summary>
		/// Username variant of PointsAward. An unknown user gets a 404, but a known user whose
		/// transaction comes back null gets an ObjectResult wrapping null instead.
		/// </summary>
		[HttpPut]
		[Route("{userName}/points/{amount:int}/award")]
		public IActionResult PointsAwardByUsername([FromRoute] string userName, int amount)
		{

			var user = Service.UserGet(userName);
			if (user == null)
				return StatusCode(404);

			// Only the resolved user.Id is passed on, so from here the flow matches PointsAward.
			var d = Service.PointsTransaction(user.Id, amount, SharedLib.LoyalityPointsTransactionType.Awarded);

			PointTransaction pointsTransaction = null;

			if (d != null)
			{

				pointsTransaction = new PointTransaction
				{
					Id = d.Id,
					Type = d.Type,
					Amount = d.Amount,
					Balance = d.Balance,
					IsVoided = d.IsVoided,
					UserId = d.UserId,
					ShiftId = d.ShiftId,
					RegisterId = d.RegisterId,

					CreatedById = d.CreatedById,
					CreatedTime = d.CreatedTime,

					ModifiedById = d.ModifiedById,
					ModifiedTime = d.ModifiedTime,
				};
			}

			return new ObjectResult(pointsTransaction);
		}

		/// <summary>
		/// DELETE on this route redeems points. The by-username variant below is told apart by its
		/// trailing /redeem segment.
		/// </summary>
		[HttpDelete]
		[Route("{userId}/points/{amount:int}")]
		public PointTransaction PointsRedeemById(int userId, int amount)
		{
			var d = Service.PointsTransaction(userId, amount, SharedLib.LoyalityPointsTransactionType.Redeemed);

			if (d == null)
				return null;

			return new PointTransaction
			{
				Id = d.Id,
				Type = d.Type,
				Amount = d.Amount,
				Balance = d.Balance,
				IsVoided = d.IsVoided,
				UserId = d.UserId,
				ShiftId = d.ShiftId,
				RegisterId = d.RegisterId,

				CreatedById = d.CreatedById,
				CreatedTime = d.CreatedTime,

				ModifiedById = d.ModifiedById,
				ModifiedTime = d.ModifiedTime,
			};
		}

		/// <summary>
		/// Same shape as PointsAwardByUsername, using the Redeemed type.
		/// </summary>
		[HttpDelete]
		[Route("{userName}/points/{amount:int}/redeem")]
		public IActionResult PointsRedeemByUsername([FromRoute] string userName, int amount)
		{
			var user = Service.UserGet(userName);
			if (user == null)
				return StatusCode(404);

			var d = Service.PointsTransaction(user.Id, amount, SharedLib.LoyalityPointsTransactionType.Redeemed);

			PointTransaction pointsTransaction = null;

			if (d != null)
				pointsTransaction = new PointTransaction
				{
					Id = d.Id,
					Type = d.Type,
					Amount = d.Amount,
					Balance = d.Balance,
					IsVoided = d.IsVoided,
					UserId = d.UserId,
					ShiftId = d.ShiftId,
					RegisterId = d.RegisterId,

					CreatedById = d.CreatedById,
					CreatedTime = d.CreatedTime,

					ModifiedById = d.ModifiedById,
					ModifiedTime = d.ModifiedTime,
				};

			return new ObjectResult(pointsTransaction);
		}

		/// <summary>
		/// Queries UserAttribute rows for the user directly. The Select is translated into the SQL,
		/// so only the listed columns are read, and a user with no rows yields an empty list.
		/// </summary>
		[HttpGet]
		[Route("{userId:int}/attribute")]
		public async Task<IEnumerable<UserAttribute>> GetAttributes(int userId)
		{
			using (var db = Service.GetDbNonProxyContext())
			{
				// Awaited inside the using block so the list is complete before the context is
				// disposed.
				var userAttributes = await db.UserAttribute.Where(x => x.UserId == userId).Select(result => new UserAttribute
				{
					Id = result.Id,
					UserId = result.UserId,
					AttributeId = result.AttributeId,
					Value = result.Value,
					CreatedById = result.CreatedById,
					CreatedTime = result.CreatedTime,
					ModifiedById = result.ModifiedById,
					ModifiedTime = result.ModifiedTime,
				}).ToListAsync();

				return userAttributes;
			}
		}

		/// <summary>
		/// When the attribute segment is numeric, routing prefers this :int-constrained template
		/// over the name variant below. An attribute whose name is all digits can therefore only be
		/// reached by id.
		/// </summary>
		[HttpPut]
		[Route("{userId:int}/attribute/{attributeId:int}/{attributeValue}")]
		public void UserAttributeSetById(int userId, int attributeId, string attributeValue)
		{
			Service.UserAttributeSetValue(userId, attributeId, attributeValue);
		}

		[HttpPut]
		[Route("{userId:int}/attribute/{attributeName}/{attributeValue}")]
		public void UserAttributeSetByName(int userId, string attributeName, string attributeValue)
		{
			Service.UserAttributeSetValue(userId, attributeName, attributeValue);
		}

		/// <summary>
		/// The same id-versus-name routing rule applies to these two reads and to the two deletes
		/// below.
		/// </summary>
		[HttpGet]
		[Route("{userId:int}/attribute/{attributeName}")]
		public string UserAttributeGetByName(int userId, string attributeName)
		{
			return Service.UserAttributeGetValue(userId, attributeName);
		}

		[HttpGet]
		[Route("{userId:int}/attribute/{attributeId:int}")]
		public string UserAttributeGetById(int userId, int attributeId)
		{
			return Service.UserAttributeGetValue(userId, attributeId);
		}

		[HttpDelete]
		[Route("{userId:int}/attribute/{attributeId:int}")]
		public bool UserAttributeDeleteById(int userId, int attributeId)
		{
			// The bool from Service.UserAttributeRemove becomes the response body.
			return Service.UserAttributeRemove(userId, attributeId);
		}

		[HttpDelete]
		[Route("{userId:int}/attribute/{attributeName}")]
		public bool UserAttributeDeleteByName(int userId, string attributeName)
		{
			return Service.UserAttributeRemove(userId, attributeName);
		}

		[HttpGet]
		[Route("balance")]
		public IQueryable<UserBalance> BalanceGet()
		{
			// Takes the Values of what Service.UserBalanceGet() returns and exposes them as an
			// in-memory IQueryable, so no database query is left pending.
			var result = Service.UserBalanceGet();
			return result.Values.AsQueryable();
		}

		[HttpGet]
		[Route("{userId:int}/balance")]
		public UserBalance BalanceGetByUserId(int userId)
		{
			return Service.UserBalanceGet(userId);
		}

		[HttpGet]
		[Route("{userId:int}/time/{minutes:int}/money")]
		public decimal? MoneyForTime(int userId, int minutes)
		{
			// MoneyForTime and TimeForMoney are inverse lookups. Minutes go in and a nullable
			// decimal amount comes out, or money goes in and a nullable double time comes out.
			return Service.GetMoneyForTime(userId, minutes);
		}

		[HttpGet]
		[Route("{userId:int}/money/{money:decimal}/time")]
		public double? TimeForMoney(int userId, decimal money)
		{
			return Service.GetTimeForMoney(userId, money);
		}

		/// <summary>
		/// The integer-amount time-sale actions differ only in which of price and payment method
		/// the route supplies, and each passes null for what it lacks. POST
		/// {userId}/order/time/30/invoice becomes FixedTimeSaleWithPrice(userId, 30, null, null).
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/order/time/{amount:int}/invoice")]
		public ActionResult<ServerService.Web.Api.Controllers.Models.Invoice> FixedTimeSaleWithAmount(int userId, int amount)
		{
			return FixedTimeSaleWithPrice(userId, amount, null, null);
		}

		[HttpPost]
		[Route("{userId:int}/order/time/{amount:int}/invoice/payment/{paymentMethodId:int}")]
		public ActionResult<ServerService.Web.Api.Controllers.Models.Invoice> FixedTimeSaleWithAmountAndPaymentMethod(int userId, int amount, int? paymentMethodId)
		{
			return FixedTimeSaleWithPrice(userId, amount, null, paymentMethodId);
		}

		[HttpPost]
		[Route("{userId:int}/order/time/{amount:int}/price/{price:decimal}/invoice")]
		public ActionResult<ServerService.Web.Api.Controllers.Models.Invoice> FixedTimeSaleWithAmountAndPrice(int userId, int amount, decimal? price)
		{
			return FixedTimeSaleWithPrice(userId, amount, price, null);
		}

		[HttpPost]
		[Route("{userId:int}/order/time/{amount:int}/price/{price:decimal}/invoice/payment/{paymentMethodId:int}")]
		public ActionResult<ServerService.Web.Api.Controllers.Models.Invoice> FixedTimeSaleWithAmountPriceAndPaymentMethod(int userId, int amount, decimal? price, int? paymentMethodId)
		{
			return FixedTimeSaleWithPrice(userId, amount, price, paymentMethodId);
		}

		/// <summary>
		/// Rejects a non-positive amount with 400 before the Service is called; amount 0 or -1
		/// never reaches FixedTimeSale. A null invoice also yields 400, and otherwise the result is
		/// 200 with the mapped invoice.
		/// </summary>
		private ActionResult<Models.Invoice> FixedTimeSaleWithPrice(int userId, int amount, decimal? price, int? paymentMethodId)
		{
			if (amount <= 0)
			{
				return BadRequest();
			}

			var invoice = Service.FixedTimeSale(userId, amount, price, paymentMethodId);

			if (invoice == null)
			{
				return BadRequest();
			}

			return Ok(InvoiceToDTO(invoice));
		}

		/// <summary>
		/// Money-based time sale. The literal money segment keeps these routes apart from the
		/// integer-amount ones above, and the null passed here selects the private three-argument
		/// overload.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/order/time/money/{amount:decimal}/invoice")]
		public ActionResult<ServerService.Web.Api.Controllers.Models.Invoice> FixedTimeSale(int userId, decimal amount)
		{
			return FixedTimeSale(userId, amount, null);
		}

		[HttpPost]
		[Route("{userId:int}/order/time/money/{amount:decimal}/invoice/payment/{paymentMethodId:int}")]
		public ActionResult<ServerService.Web.Api.Controllers.Models.Invoice> FixedTimeSaleWithPaymentMethod(int userId, decimal amount, int? paymentMethodId)
		{
			return FixedTimeSale(userId, amount, paymentMethodId);
		}

		/// <summary>
		/// Applies the same two 400 checks as FixedTimeSaleWithPrice. The decimal amount goes to
		/// the Service.FixedTimeSale overload that takes no price, so 0.00 or -5 is refused.
		/// </summary>
		private ActionResult<Models.Invoice> FixedTimeSale(int userId, decimal amount, int? paymentMethodId)
		{
			if (amount <= 0)
			{
				return BadRequest();
			}

			var invoice = Service.FixedTimeSale(userId, amount, paymentMethodId);

			if (invoice == null)
			{
				return BadRequest();
			}

			return Ok(InvoiceToDTO(invoice));
		}

		/// <summary>
		/// Builds the note entity here and hands it to Service.UserNoteAdd. The returned Id is read
		/// from that same instance afterwards, so it carries whatever value the call leaves there.
		/// </summary>
		[HttpPut]
		[Route("{userId:int}/note/{text}/{sevirity}")]
		public int NoteAdd(int userId, string text, SharedLib.NoteSeverity sevirity)
		{
			var note = new Gizmo.DAL.Entities.UserNote
			{
				UserId = userId,
				Text = text,
				Sevirity = sevirity
			};

			Service.UserNoteAdd(note);

			return note.Id;
		}

		[HttpGet]
		[Route("{userId:int}/note")]
		public IEnumerable<Models.UserNote> Note(int userId)
		{
			// Fetches notes with a single UserId equality filter. A null from Service.UserNoteGet
			// is returned as null; otherwise each note is copied to Models.UserNote.
			var notes = Service.UserNoteGet(Filter.CreateSingle("UserId", userId, Op.Eq));

			if (notes == null)
				return null;

			var result = notes.Select(a => new Models.UserNote
			{
				Id = a.Id,
				UserId = a.UserId,
				UserNoteOptions = a.UserNoteOptions,
				Text = a.Text,
				Options = a.Options,
				Sevirity = a.Sevirity,
				IsDeleted = a.IsDeleted,

				CreatedById = a.CreatedById,
				CreatedTime = a.CreatedTime,
				ModifiedById = a.ModifiedById,
				ModifiedTime = a.ModifiedTime,
			}).ToList();

			return result;

		}

		[HttpGet]
		[Route("{userId:int}/picture")]
		public IActionResult UserPictureGet(int userId)
		{
			// The content type is always image/png, whatever bytes are stored. With no picture an
			// EmptyResult is sent, which writes no body and keeps status 200.
			var data = Service.UserPictureGet(userId);

			if (data != null)
				return File(data, "image/png");

			return new EmptyResult();
		}

		[HttpPut]
		[Route("{userId:int}/picture")]
		public void UserPictureAddOrUpdate(int userId, [FromBody] byte[] data)
		{
			// The picture bytes are bound from the request body.
			Service.UserPictureSet(userId, data);
		}

		[HttpPut]
		[Route("{userId:int}/app/{appId:int}/rating/{value:int}")]
		public void AppRatingAdd(int userId, int appId, int value)
		{
			// Builds the rating entity from the route values and passes it to
			// Service.AppRatingAdd.
			Service.AppRatingAdd(new Gizmo.DAL.Entities.AppRating { AppId = appId, UserId = userId, Value = value });
		}

		[HttpGet]
		[Route("{userId:int}/app/{appId:int}/rating")]
		public async Task<ActionResult<int?>> AppRating(int userId, int appId)
		{
			using (var cx = Service.GetDbNonProxyContext())
			{
				// Casting Value to int? lets SingleOrDefaultAsync return null when the user has
				// not rated the app. More than one matching row makes it throw.
				var rate = await cx.AppRatings.
					Where(rating => rating.AppId == appId && rating.UserId == userId).
					Select(rating => (int?)rating.Value).
					SingleOrDefaultAsync();

				return rate;
			}
		}

		[HttpGet]
		[Route("{username}/{password}/valid")]
		public object Authenticate(string username, string password)
		{
			// Passes the credentials to Service.UserAuthenticate in a dictionary keyed USERNAME
			// and PASSWORD, then reshapes the result into an anonymous object.
			var authenticationResult = Service.UserAuthenticate(new Dictionary<string, object> { { "USERNAME", username }, { "PASSWORD", password } });

			// The identity object is always present; the ?. operators leave its three fields null
			// when the result has no Identity.
			var result = new { result = authenticationResult.Result, requiredInfo = authenticationResult.RequiredInfo, identity = new { UserId = authenticationResult.Identity?.UserId, Username = authenticationResult.Identity?.Name, Role = authenticationResult.Identity?.Role } };

			return result;
		}

		/// <summary>
		/// max is not in the template, so it comes from the query string. When it is omitted, every
		/// app the user has rated is returned.
		/// </summary>
		[HttpGet]
		[Route("{userId:int}/app/infos/top/rating")]
		public async Task<IEnumerable<AppInfo>> TopRatedAppInfosAsync([FromRoute] int userId, int? max)
		{
			var i = await GetAppInfosAsync(userId, max, orderBy: AppInfoOrderBy.Rating);
			return i;
		}

		[HttpGet]
		[Route("{userId:int}/app/infos/top/use")]
		public async Task<ActionResult<IEnumerable<AppInfo>>> TopAppUseInfosAsync([FromRoute] int userId, int? max)
		{
			// The same list, ordered by the user's total usage span instead.
			return await GetAppInfosAsync(userId, max, orderBy: AppInfoOrderBy.Use);
		}

		/// <summary>
		/// Builds one EF Core query over Applications for a user's per-app statistics. With an
		/// order, it keeps only apps the user has rated (Rating) or run (Use), sorted descending.
		/// Without one, every application comes back in no set order, with zeros where the user has
		/// no data.
		/// </summary>
		async Task<List<AppInfo>> GetAppInfosAsync(int userId, int? max, AppInfoOrderBy? orderBy = null)
		{
			// The using declaration keeps the context alive until the method returns, which is
			// after the awaited ToListAsync.
			using var cx = Service.GetDbNonProxyContext();

			var appsQuery = cx.Applications.AsQueryable();
			if (orderBy.HasValue)
			{
				switch (orderBy.Value)
				{
					case AppInfoOrderBy.Rating:
						// The Any filter ensures at least one rating by this user, so
						// FirstOrDefault in the sort key finds a row. Apps are ordered by that
						// first rating's value.
						appsQuery = appsQuery.Where(app => app.AppRatings.Any(rating => rating.UserId == userId)).
							OrderByDescending(app => app.AppRatings
							.Where(rating => rating.UserId == userId)
							.FirstOrDefault().Value);
						break;
					case AppInfoOrderBy.Use:
						// Sorts by the sum of the user's Span values for each app, largest first.
						appsQuery = appsQuery.Where(app => app.AppStats.Any(stat => stat.UserId == userId)).
							OrderByDescending(app => app.AppStats.Where(stat => stat.UserId == userId).Sum(stat => stat.Span));
						break;
				}
			}

			// Every count and sum is restricted to this user. DefaultIfEmpty().Sum() gives 0 when
			// the user has no rows for an app.
			var apps = appsQuery.
				Select(app => new
				{
					Title = app.Title,
					Id = app.Id,
					Description = app.Description,
					TotalRates = app.AppRatings.Where(rating => rating.UserId == userId).Count(),
					TotalRating = app.AppRatings.Where(rating => rating.UserId == userId).Select(rating => rating.Value).DefaultIfEmpty().Sum(),
					TotalExecutions = app.AppStats.Where(stat => stat.UserId == userId).Count(),
					TotalExecutionTime = app.AppStats.Where(stat => stat.UserId == userId).Select(stat => stat.Span).DefaultIfEmpty().Sum(),
				});

			// Take is applied after the ordering, so max = 5 keeps the five highest-ranked apps.
			if (max.HasValue)
				apps = apps.Take(max.Value);

			// Rating divides the user's rating total by their rating count, guarded against
			// division by zero. Ratings 4 and 5 give TotalRating 9 over TotalRates 2, and an app
			// with no ratings gets 0.
			var result = apps
				.Select(app => new AppInfo
				{
					AppId = app.Id,
					Title = app.Title,
					Description = app.Description,
					RatingsCount = app.TotalRates,
					Rating = (app.TotalRates > 0) ? app.TotalRating / app.TotalRates : 0,
					TotalExecutions = app.TotalExecutions,
					TotalExecutionSeconds = app.TotalExecutionTime
				});

			return await result.ToListAsync();
		}

		/// <summary>
		/// Copies an invoice entity and its navigations into the API model. Payments and voids
		/// become null when their collections are null, ProductOrder and InvoiceLines are
		/// null-checked explicitly, and nullable transaction ids are sent as 0.
		/// </summary>
		Models.Invoice InvoiceToDTO(Gizmo.DAL.Entities.Invoice invoice) =>
			new Models.Invoice
			{
				Id = invoice.Id,
				ProductOrderId = invoice.ProductOrderId,
				Status = invoice.Status,
				SubTotal = invoice.SubTotal,
				PointsTotal = invoice.PointsTotal,
				TaxTotal = invoice.TaxTotal,
				Total = invoice.Total,
				Outstanding = invoice.Outstanding,
				OutstandngPoints = invoice.OutstandngPoints,
				ShiftId = invoice.ShiftId,
				RegisterId = invoice.RegisterId,
				IsVoided = invoice.IsVoided,

				InvoicePayments = invoice.InvoicePayments?.Select(c => new Models.InvoicePayment
				{
					Id = c.Id,
					PaymentId = c.PaymentId,
					InvoiceId = c.InvoiceId,
					Amount = c.Amount,
					UserId = c.UserId,
					ShiftId = c.ShiftId,
					RegisterId = c.RegisterId,
					RefundedAmount = c.RefundedAmount,
					RefundStatus = c.RefundStatus,
					CreatedById = c.CreatedById,
					CreatedTime = c.CreatedTime,
					ModifiedById = c.ModifiedById,
					ModifiedTime = c.ModifiedTime,
				}).ToList(),

				Voids = invoice.Voids?.Select(c => new Models.VoidInvoice
				{
					Id = c.Id,
					InvoiceId = c.InvoiceId,
					ShiftId = c.ShiftId,
					RegisterId = c.RegisterId,
					CreatedById = c.CreatedById,
					CreatedTime = c.CreatedTime,
				}).ToList(),

				ProductOrder = invoice.ProductOrder == null ? null :
				new ProductOrder
				{
					Id = invoice.ProductOrder.Id,
					Status = invoice.ProductOrder.Status,
					SubTotal = invoice.ProductOrder.SubTotal,
					Total = invoice.ProductOrder.Total,
					PointsTotal = invoice.ProductOrder.PointsTotal,
					Tax = invoice.ProductOrder.Tax,
					IsDeleted = invoice.ProductOrder.IsDeleted,
					IsVoided = invoice.ProductOrder.IsVoided,
					UserId = invoice.ProductOrder.UserId,
					HostId = invoice.ProductOrder.HostId,
					ShiftId = invoice.ProductOrder.ShiftId,
					RegisterId = invoice.ProductOrder.RegisterId,
					PreferedPaymentMethodId = invoice.ProductOrder.PreferedPaymentMethodId,
					IsDelivered = invoice.ProductOrder.IsDelivered,
					DeliveredTime = invoice.ProductOrder.DeliveredTime,
					Source = invoice.ProductOrder.Source,
					UserNote = invoice.ProductOrder.UserNote,
					CreatedById = invoice.ProductOrder.CreatedById,
					CreatedTime = invoice.ProductOrder.CreatedTime,
					ModifiedById = invoice.ProductOrder.ModifiedById,
					ModifiedTime = invoice.ProductOrder.ModifiedTime
				},

				UserId = invoice.UserId,
				CreatedById = invoice.CreatedById,
				CreatedTime = invoice.CreatedTime,
				ModifiedById = invoice.ModifiedById,
				ModifiedTime = invoice.ModifiedTime,
				InvoiceLines = invoice.InvoiceLines == null ? null :
					invoice.InvoiceLines.Select(
						c =>
						{
							// Picks the model subtype from the line's runtime type, testing
							// session, time and fixed-time lines in that order; any other line is
							// handled as a product line. Subtype fields are set first, then the
							// shared fields after the branches.
							Models.InvoiceLine invoiceLine = null;

							if (c is Gizmo.DAL.Entities.InvoiceLineSession)
							{
								invoiceLine = new Models.InvoiceLineSession();

								var ic = c as Gizmo.DAL.Entities.InvoiceLineSession;
								var i = invoiceLine as Models.InvoiceLineSession;

								i.OrderLineId = ic.OrderLineId;
								i.UsageSessionId = ic.UsageSessionId;
							}
							else if (c is Gizmo.DAL.Entities.InvoiceLineTime)
							{
								invoiceLine = new Models.InvoiceLineTime();

								var ic = c as Gizmo.DAL.Entities.InvoiceLineTime;
								var i = invoiceLine as Models.InvoiceLineTime;

								i.OrderLineId = ic.OrderLineId;
								i.ProductTimeId = ic.ProductTimeId;
								i.IsDepleted = ic.IsDepleted;
								i.BundleLineId = ic.BundleLineId;
								i.StockTransactionId = ic.StockTransactionId ?? 0;
								i.StockReturnTransactionId = ic.StockReturnTransactionId ?? 0;

							}
							else if (c is Gizmo.DAL.Entities.InvoiceLineTimeFixed)
							{
								invoiceLine = new Models.InvoiceLineTimeFixed();

								var ic = c as Gizmo.DAL.Entities.InvoiceLineTimeFixed;
								var i = invoiceLine as Models.InvoiceLineTimeFixed;

								i.OrderLineId = ic.OrderLineId;
								i.IsDepleted = ic.IsDepleted;

							}
							else
							{
								invoiceLine = new Models.InvoiceLineProduct();

								var ic = c as Gizmo.DAL.Entities.InvoiceLineProduct;
								var i = invoiceLine as Models.InvoiceLineProduct;

								i.OrderLineId = ic.OrderLineId;
								i.ProductId = ic.ProductId;
								i.BundleLineId = ic.BundleLineId;
								i.StockTransactionId = ic.StockTransactionId ?? 0;
								i.StockReturnTransactionId = ic.StockReturnTransactionId ?? 0;
							}

							// The shared line fields are copied once here, whichever subtype was
							// created above.
							invoiceLine.Id = c.Id;
							invoiceLine.InvoiceId = c.InvoiceId;
							invoiceLine.ProductName = c.ProductName;
							invoiceLine.Quantity = c.Quantity;
							invoiceLine.UnitPrice = c.UnitPrice;
							invoiceLine.UnitListPrice = c.UnitListPrice;
							invoiceLine.Total = c.Total;
							invoiceLine.PointsTotal = c.PointsTotal;
							invoiceLine.Points = c.Points;
							invoiceLine.PointsAward = c.PointsAward;
							invoiceLine.TaxRate = c.TaxRate;
							invoiceLine.TaxTotal = c.TaxTotal;
							invoiceLine.PreTaxTotal = c.PreTaxTotal;
							invoiceLine.PointsTransactionId = c.PointsTransactionId ?? 0;
							invoiceLine.IsDeleted = c.IsDeleted;
							invoiceLine.IsVoided = c.IsVoided;
							invoiceLine.ShiftId = c.ShiftId;
							invoiceLine.RegisterId = c.RegisterId;
							invoiceLine.UnitPointsPrice = c.UnitPointsPrice;
							invoiceLine.UnitPointsListPrice = c.UnitPointsListPrice;
							invoiceLine.PayType = c.PayType;
							invoiceLine.UnitCost = c.UnitCost;
							invoiceLine.Cost = c.Cost;
							invoiceLine.UserId = c.UserId;
							invoiceLine.CreatedById = c.CreatedById;
							invoiceLine.CreatedTime = c.CreatedTime;
							invoiceLine.ModifiedById = c.ModifiedById;
							invoiceLine.ModifiedTime = c.ModifiedTime;

							return invoiceLine;

						}
					).ToList()
			};

		/// <summary>
		/// Orders a quantity of a product for the user through Service.ProductOrderInvoice and maps
		/// the invoice. Unlike the time sales, a null invoice is returned as null rather than as
		/// 400.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/order/{productId:int}/{quantity:int}/invoice/payment/{paymentMethodId:int}")]
		public Invoice ProductOrderInvoice(int userId, int productId, int quantity, int? paymentMethodId)
		{
			var invoice = Service.ProductOrderInvoice(userId, productId, quantity, paymentMethodId);

			if (invoice == null)
				return null;

			Invoice data = InvoiceToDTO(invoice);

			return data;
		}

		/// <summary>
		/// These shorthand routes fix the quantity at 1, with or without a payment method.
		/// </summary>
		[HttpPost]
		[Route("{userId:int}/order/{productId:int}/invoice")]
		public Invoice ProductOrderInvoiceSimple(int userId, int productId)
		{
			return ProductOrderInvoice(userId, productId, 1, null);
		}

		[HttpPost]
		[Route("{userId:int}/order/{productId:int}/invoice/payment/{paymentMethodId:int}")]
		public Invoice ProductOrderInvoiceWithMethod(int userId, int productId, int paymentMethodId)
		{
			return ProductOrderInvoice(userId, productId, 1, paymentMethodId);
		}

		[HttpGet]
		[Route("{userId:int}/logins")]
		public IEnumerable<UserLoginSessionInfo> Logins([FromRoute] int userId, int? hostId, DateTime? start, DateTime? end)
		{
			// hostId, start and end are optional query values that arrive as null when absent and
			// are forwarded by name.
			return Service.UserLoginSessionInfoGet(userId: userId, hostId: hostId, start: start, end: end);
		}

		[HttpGet]
		[Route("{userId:int}/producttime")]
		public IEnumerable<UserProductTime> ProductTime(int userId)
		{
			// The plain and extended product-time lists come from separate Service methods for the
			// same user.
			return Service.UserProductTimeGet(userId);
		}

		[HttpGet]
		[Route("{userId:int}/producttimeextended")]
		public IEnumerable<UserProductTime> ProductTimeExtended(int userId)
		{
			return Service.UserProductTimeExtendedGet(userId);
		}
	}
}
