/*
 * Builds a user export: it composes one EF Core query over non-guest users joined to their member
 * rows, narrows it with the caller's filters, runs it, then fills balances in memory before
 * handing the rows and chosen columns to the export converter. Each filter is matched to a field
 * definition by Id. Most filters become SQL predicates, but the negative/positive balance filter
 * can only run after materializing, because Balance and TimeBalance are projected as zero and
 * filled from UserBalanceGet afterwards.
 */
using Gizmo.DAL.Entities;
using ReportEngine.Converters;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Users;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    partial class Service
    {
        async Task<ExportDTO> IReportsService.GetUserExportData(UserExportFilterDTO filters)
        {
            ExportDTO result = null;
            var fields = GetUserExportAvailableFields();
            using (var cx = GetDbNonProxyContext())
            {
                // LastLogin, Deposits and Points each take the row with the highest Id for the
                // user, and FirstOrDefault yields the default when none exists. Age uses
                // DateDiffYear, which counts calendar-year boundaries crossed rather than full
                // years, and a null BirthDate gives 0.
                var query = cx.Users
                    .Join(cx.UsersMember, user => user.Id, member => member.Id, (user, member) => new { user, member })
                    .Where(x => !(x.user is UserGuest))
                    .Select(x => new UserExportRecordDTO()
                    {
                        Id = x.user.Id,
                        UserName = x.member.Username,
                        FirstName = x.user.FirstName,
                        LastName = x.user.LastName,
                        BirthDate = x.user.BirthDate,
                        Registered = x.user.CreatedTime,
                        GroupId = x.member.UserGroupId,
                        GroupName = x.member.UserGroup.Name,
                        Country = x.user.Country,
                        City = x.user.City,
                        Address = x.user.Address,
                        Email = x.member.Email,
                        Phone = x.user.Phone,
                        MobilePhone = x.user.MobilePhone,
                        PostCode = x.user.PostCode,
                        Sex = (Sex)x.user.Sex,
                        IsBanned = x.user.IsDisabled,
                        LastLogin = cx.Sessions.Where(a => a.UserId == x.user.Id).OrderByDescending(a => a.Id).Select(a => a.CreatedTime).FirstOrDefault(),
                        Balance = 0,
                        TimeBalance = 0,
                        Deposits = cx.DepositTransactions
                            .Where(a => a.UserId == x.user.Id)
                            .OrderByDescending(a => a.Id)
                            .Select(a => a.Balance).FirstOrDefault(),
                        Age = x.user.BirthDate == null ? 0 : EF.Functions.DateDiffYear(x.user.BirthDate.Value, DateTime.Now),
                        Points = cx.PointsTransaction
                            .Where(a => a.UserId == x.user.Id)
                            .OrderByDescending(a => a.Id)
                            .Select(a => a.Balance).FirstOrDefault(),

                    });

                foreach (var filter in filters.Filters)
                {
                    // Finds the field definition with the filter's Id; its FieldType and FieldName
                    // decide how the filter is parsed and applied.
                    var fld = fields.Where(a => a.Id == filter.Id).FirstOrDefault();
                    DateTime? fromDate = null;
                    DateTime? toDate = null;
                    // Only date fields read ValueFrom/ValueTo as dates. An empty bound stays null,
                    // which leaves that side of the range open.
                    if (fld.FieldType == ExportFieldTypes.DateTime || fld.FieldType == ExportFieldTypes.Date)
                    {
                        fromDate = string.IsNullOrEmpty(filter.ValueFrom) ? (DateTime?)null : System.Convert.ToDateTime(filter.ValueFrom);
                        toDate = string.IsNullOrEmpty(filter.ValueTo) ? (DateTime?)null : System.Convert.ToDateTime(filter.ValueTo);
                    }
                    switch (fld.FieldName)
                    {
                        case nameof(UserExportRecordDTO.Sex):
                            // Value "0", "1" and "2" select NA, Male and Female; any other value
                            // matches no rows.
                            query = query.Where(a => (filter.Value == "0" && a.Sex == Sex.NA) || (filter.Value == "1" && a.Sex == Sex.Male) || (filter.Value == "2" && a.Sex == Sex.Female));
                            break;
                        case nameof(UserExportRecordDTO.IsBanned):
                            // Value "0" keeps users who are not banned and "1" keeps banned users;
                            // other values match nothing.
                            query = query.Where(a => (filter.Value == "0" && a.IsBanned == false) || (filter.Value == "1" && a.IsBanned));
                            break;
                        case nameof(UserExportRecordDTO.Registered):
                            // Both bounds are inclusive. A date-only ToDate such as "2020-12-31"
                            // converts to midnight, so registrations later that day fall outside
                            // the range.
                            query = query.Where(a => (!fromDate.HasValue || a.Registered >= fromDate.Value) && (!toDate.HasValue || a.Registered <= toDate.Value));
                            break;
                        case nameof(UserExportRecordDTO.BirthDate):
                            query = query.Where(a => (!fromDate.HasValue || a.BirthDate >= fromDate.Value) && (!toDate.HasValue || a.BirthDate <= toDate.Value));
                            break;
                        case nameof(UserExportRecordDTO.LastLogin):
                            query = query.Where(a => (!fromDate.HasValue || a.LastLogin >= fromDate.Value) && (!toDate.HasValue || a.LastLogin <= toDate.Value));
                            break;
                        case nameof(UserExportRecordDTO.Age):
                            // Age bounds are inclusive whole numbers, and an empty bound is open.
                            // For example, from 18 with an empty to keeps every user aged 18 or
                            // more.
                            int? ageFrom = string.IsNullOrEmpty(filter.ValueFrom) ? (int?)null : int.Parse(filter.ValueFrom);
                            int? ageTo = string.IsNullOrEmpty(filter.ValueTo) ? (int?)null : int.Parse(filter.ValueTo);
                            query = query.Where(a => (!ageFrom.HasValue || a.Age >= ageFrom) && (!ageTo.HasValue || a.Age <= ageTo));
                            break;
                        case nameof(UserExportRecordDTO.GroupId):
                            // The group filter is a single exact Id taken from Value, not a range.
                            var groupId = int.Parse(filter.Value);
                            query = query.Where(a => groupId == a.GroupId);
                            break;
                    }
                }

                // The export columns are the field definitions whose Id appears in SelectedFields;
                // this sequence is evaluated lazily during conversion.
                var selectedFields = fields.Where(a => filters.SelectedFields.Contains(a.Id));

                // Runs the SQL query; every step after this works on the in-memory list.
                var data = await query.ToListAsync();

                var negPosBalanceFilter = filters.Filters.Where(a => a.Id == (int)ExportAllFields.NegPositiveBalance).FirstOrDefault();
                // Balances are loaded only when a balance column is selected or the balance filter
                // is present, since otherwise they would stay zero unused.
                if (filters.SelectedFields.Contains((int)ExportAllFields.Balance) || filters.SelectedFields.Contains((int)ExportAllFields.TimeBalance) || negPosBalanceFilter != null)
                {
                    Dictionary<int, UserBalance> balanceDic = UserBalanceGet();
                    foreach (var userBalanceInfo in data)
                    {
                        if (balanceDic.ContainsKey(userBalanceInfo.Id))
                        {
                            var balanceRecord = balanceDic[userBalanceInfo.Id];
                            userBalanceInfo.Balance = balanceRecord.Balance;
                            // Users missing from the dictionary keep the zero set in the
                            // projection. TimeBalance is available time divided by
                            // BILL_CYCLE_SECONDS, cast to int so a partial cycle is dropped.
                            userBalanceInfo.TimeBalance = (int)(balanceRecord.AvailableTime  == null ? 0 : balanceRecord.AvailableTime / BILL_CYCLE_SECONDS);          
                        }
                    }
                }

                // Value "0" keeps negative balances and "1" keeps zero or positive ones, so a zero
                // balance counts as positive.
                if (negPosBalanceFilter != null)
                    data = data.Where(a=>(negPosBalanceFilter.Value == "0" && a.Balance < 0) || (negPosBalanceFilter.Value == "1" && a.Balance >= 0)).ToList();

                // Only the selected fields are written to the export result.
                result = ReportConverters.ConvertToExport(data, selectedFields);
            }
            return result;
        }
    }
}
