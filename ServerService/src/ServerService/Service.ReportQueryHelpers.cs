using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using ServerService.Reporting;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// The member whose fingerprint this is; null for an empty fingerprint or when none matches.
        /// </summary>
        public async Task<UserMember> GetUserMemberByFingerprint(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint))
                return null;
            using var cx = GetDbNonProxyContext();
            return await cx.UsersMember.AsNoTracking().FirstOrDefaultAsync(a => a.Fingerprint == fingerprint);
        }

        /// <summary>
        /// The operator the current thread acts for (the one creating a report); null when none.
        /// </summary>
        public async Task<UserOperator> CreatedByOperator(bool noTracking)
        {
            var operatorId = CurrentThreadOperatorId;
            if (!operatorId.HasValue)
                return null;
            using var cx = GetDbNonProxyContext();
            var query = noTracking ? cx.UsersOperator.AsNoTracking() : cx.UsersOperator;
            return await query.FirstOrDefaultAsync(a => a.Id == operatorId.Value);
        }

        /// <summary>
        /// Report header rows with the business name and phone settings, each only when set.
        /// </summary>
        public Task<List<ListItemDTO>> VendorNamePhonePairAsync()
        {
            var rows = new List<ListItemDTO>();
            foreach (var (name, label) in new[] { ("BUSINESS_NAME", "REPORTS_VENDOR_NAME"), ("BUSINESS_PHONE", "REPORTS_VENDOR_PHONE") })
            {
                var value = SettingGet<string>(name);
                if (!string.IsNullOrEmpty(value))
                    rows.Add(new ListItemDTO { Name = GetLocalizedString(label), Value = value });
            }
            return Task.FromResult(rows);
        }

        /// <summary>
        /// Rows of the orders log report, oldest order first.
        /// </summary>
        public Task<List<OrderDTO>> MapOrders(IQueryable<ProductOrder> orders)
        {
            return orders.OrderBy(a => a.Id).Select(a => new OrderDTO
            {
                Id = a.Id,
                CreatedTime = a.CreatedTime,
                UserId = a.UserId,
                CreatedById = a.CreatedById,
                HostId = a.HostId,
                HostName = a.Host.Name,
                Status = a.Status,
                Source = a.Source,
                SubTotal = a.SubTotal,
                Tax = a.Tax,
                Total = a.Total,
                PointsTotal = a.PointsTotal,
                UserNote = a.UserNote
            }).ToListAsync();
        }
    }
}
