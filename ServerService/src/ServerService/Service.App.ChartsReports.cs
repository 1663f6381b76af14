/*
 * Turns an in-memory list of invoice lines or stock transactions into a series of chart points,
 * one per hour, day, week or month between dateFrom and dateTo. Both methods first count the
 * buckets for the chosen period type. They then build each bucket's start and end, select the
 * records whose CreatedTime falls in [start, end), and add a labelled ChartRecordDTO.
 * GetSalesChart sums quantities per bucket. GetStockMinMaxChart takes the highest or lowest OnHand
 * and carries the last value into empty buckets. Neither method touches the database: callers
 * supply the records and the week start day.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Globalization;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using ReportEngine.Converters;
using ServerService.Reporting;

namespace ServerService
{
    #region Charts

    public partial class Service : IReportsService
    {
        /// <summary>
        /// Returns the sold quantity per bucket. A bucket with no invoice lines gets 0, and an
        /// unknown period type returns an empty list. The invoices list is scanned once per bucket
        /// with Where, so it must not be null.
        /// </summary>
        public List<ChartRecordDTO> GetSalesChart(DateTime dateFrom,
            DateTime dateTo,
            List<InvoiceLineDTO> invoices,
            ReportChartPeriodType charType,
            DayOfWeek startDay)
        {
            List<ChartRecordDTO> charts = new List<ChartRecordDTO>();
            // Whole days are rounded up: a span of 2.5 days becomes 2 and then 3, so a partial
            // last day still gets its own bucket.
            int days = (int)dateTo.Subtract(dateFrom).TotalDays;
            if (dateTo.Subtract(dateFrom).TotalDays > (int)dateTo.Subtract(dateFrom).TotalDays)
            {
                days++;
            }
            // This starts as midnight of dateFrom. The week case moves it back to the week start
            // and the month case moves it to the 1st, making it the anchor for bucket starts in
            // those cases.
            DateTime tmpFirstBusinessDayOfWeekDate = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day);

            switch (charType)
            {
                case ReportChartPeriodType.Hour:

                    // Hour buckets are rounded up the same way, so 3 h 30 min gives 4 buckets, the
                    // last one cut off at dateTo.
                    int hours = (int)dateTo.Subtract(dateFrom).TotalHours;
                    if (dateTo.Subtract(dateFrom).TotalHours > (int)dateTo.Subtract(dateFrom).TotalHours)
                    {
                        hours++;
                    }

                    for (int i = 0; i < hours; i++)
                    {
                        // Rebuilding the time drops milliseconds, so the first start can lie just
                        // before dateFrom; the clamp below pulls it back to dateFrom.
                        DateTime tmpDateFrom = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, dateFrom.Hour, dateFrom.Minute, dateFrom.Second)
                                                    .AddHours(i);
                        DateTime tmpDateTo = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, dateFrom.Hour, dateFrom.Minute, dateFrom.Second)
                                                    .AddHours(i+1);

                        if (tmpDateFrom < dateFrom)
                        {
                            tmpDateFrom = dateFrom;
                        }

                        // Only the last hour bucket can run past dateTo, and clamping it stops
                        // records after dateTo from being counted.
                        if (tmpDateTo > dateTo)
                        {
                            tmpDateTo = dateTo;
                        }

                        // The lower bound is inclusive and the upper bound exclusive, so a line
                        // stamped exactly on a bucket boundary is counted once, in the later
                        // bucket.
                        List<InvoiceLineDTO> tmpInvoices = invoices
                        .Where(invoice => (invoice.CreatedTime >= tmpDateFrom && invoice.CreatedTime< tmpDateTo)).ToList();
                        // ToShortTimeString uses the current culture, so label text depends on the
                        // server's culture settings.
                        charts.Add(new ChartRecordDTO
                        {
                            Name = tmpDateFrom.ToShortTimeString(),
                            Value = tmpInvoices.Sum(a => a.Quantity)
                        });

                    }

                    break;

                case ReportChartPeriodType.Day:

                    // Day buckets run midnight to midnight from dateFrom's date and are not
                    // clamped to dateFrom or dateTo, unlike the hour, week and month buckets.
                    for (int i = 0; i < days; i++)
                    {
                        DateTime tmpDateFrom = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day).AddDays(i);
                        DateTime tmpDateTo = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day).AddDays(i + 1);

                        List<InvoiceLineDTO> tmpInvoices = invoices
                        .Where(invoice => (invoice.CreatedTime >= tmpDateFrom && invoice.CreatedTime < tmpDateTo)).ToList();
                        charts.Add(new ChartRecordDTO
                        {
                            Name = tmpDateFrom.ToShortDateString(),
                            Value = tmpInvoices.Sum(a => a.Quantity)
                        });
                    }
                    break;

                case ReportChartPeriodType.Week:

                    int weeksCount = 0;
                    // The walk back to startDay is skipped when dateFrom already falls on
                    // startDay.
                    if (tmpFirstBusinessDayOfWeekDate.DayOfWeek != startDay)
                    {
                        // The walk back takes at most six steps, since one of any seven
                        // consecutive dates has startDay's weekday.
                        while (tmpFirstBusinessDayOfWeekDate.DayOfWeek != startDay)
                        {
                            tmpFirstBusinessDayOfWeekDate = tmpFirstBusinessDayOfWeekDate.AddDays(-1);
                        }
                    }
                    // Any partial day counts as a whole one. Example: the anchor is a Monday and
                    // dateTo is ten days later at midnight, so tmpDays is 10. 10 / 7 is 1 with
                    // remainder 3, giving 2 week buckets.
                    int tmpDays = (int)Math.Ceiling(dateTo.Subtract(tmpFirstBusinessDayOfWeekDate).TotalDays);
                    weeksCount += tmpDays / 7;
                    if (tmpDays % 7 != 0)
                    {
                        weeksCount++;
                    }

                    for (int i = 0; i < weeksCount; i++)
                    {
                        DateTime tmpDateFrom = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddDays(i * 7);
                        DateTime tmpDateTo = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddDays((i + 1) * 7);

                        // The first week may start before dateFrom and the last may end after
                        // dateTo; clamping both keeps records outside the requested range out of
                        // the sums.
                        if (tmpDateFrom < dateFrom)
                        {
                            tmpDateFrom = dateFrom;
                        }

                        if (tmpDateTo > dateTo)
                        {
                            tmpDateTo = dateTo;
                        }

                        List<InvoiceLineDTO> tmpInvoices = invoices
                        .Where(invoice => (invoice.CreatedTime >= tmpDateFrom && invoice.CreatedTime < tmpDateTo)).ToList();
                        // The label uses the clamped dates, so the first and last weeks can show
                        // spans shorter than seven days.
                        charts.Add(new ChartRecordDTO
                        {
                            Name = (tmpDateFrom).ToShortDateString() + "-" + (tmpDateTo).ToShortDateString(),
                            Value = tmpInvoices.Sum(a => a.Quantity)
                        });

                    }

                    break;

                case ReportChartPeriodType.Month:
                    // The anchor moves to the 1st of dateFrom's month; the first bucket's start is
                    // later clamped back to dateFrom.
                    if (tmpFirstBusinessDayOfWeekDate.Day != 1)
                    {
                        tmpFirstBusinessDayOfWeekDate = new DateTime(dateFrom.Year, dateFrom.Month, 1);
                    }
                    // The bucket count is the number of calendar months the range touches. For
                    // example, 1 Feb to 3 Apr gives 3 buckets.
                    int monthsCount = (dateTo.Year - tmpFirstBusinessDayOfWeekDate.Year) * 12 + dateTo.Month - tmpFirstBusinessDayOfWeekDate.Month;
                    // This adds a bucket for a partial last month. Example: 15 Jan to 1 Mar at
                    // midnight gives 2 from the month difference. Since 1 Mar is not after 1 Jan
                    // plus 2 months, nothing is added, leaving the buckets Jan and Feb.
                    if (dateTo > tmpFirstBusinessDayOfWeekDate.AddMonths(monthsCount))
                    {
                        monthsCount++;
                    }

                    for (int i = 0; i < monthsCount; i++)
                    {
                        // AddMonths on the 1st gives true calendar months, matching the count
                        // above.
                        DateTime tmpDateFrom = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddMonths(i);
                        DateTime tmpDateTo = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddMonths(i + 1);

                        if (tmpDateFrom < dateFrom)
                        {
                            tmpDateFrom = dateFrom;
                        }

                        if (tmpDateTo > dateTo)
                        {
                            tmpDateTo = dateTo;
                        }

                        List<InvoiceLineDTO> tmpInvoices = invoices
                        .Where(invoice => (invoice.CreatedTime >= tmpDateFrom && invoice.CreatedTime < tmpDateTo)).ToList();
                        // MMM with the invariant culture gives an English month abbreviation
                        // without a year, so a range over more than twelve months repeats labels.
                        charts.Add(new ChartRecordDTO
                        {
                            Name = (tmpDateFrom).ToString("MMM", CultureInfo.InvariantCulture),
                            Value = tmpInvoices.Sum(a => a.Quantity)
                        });

                    }

                    break;
                // Any other period type adds no buckets and the list is returned empty.
                default:
                    break;
            }

            return charts;

        }

        /// <summary>
        /// Returns one stock level per bucket: the highest OnHand in the bucket when max is true,
        /// otherwise the lowest. Bucket counts, clamping and labels follow the same rules as
        /// GetSalesChart.
        /// </summary>
        public List<ChartRecordDTO> GetStockMinMaxChart(DateTime dateFrom,
            DateTime dateTo,
            List<StockTransactionDTO> stockTransactions,
            decimal lastStock,
            ReportChartPeriodType charType,
            DayOfWeek startDay,
            bool max)
        {
            // This running value is carried from bucket to bucket. It starts at lastStock, which
            // is what the leading buckets show until one of them has transactions.
            decimal stock = lastStock;
            List<ChartRecordDTO> charts = new List<ChartRecordDTO>();
            int days = (int)dateTo.Subtract(dateFrom).TotalDays;
            if (dateTo.Subtract(dateFrom).TotalDays > (int)dateTo.Subtract(dateFrom).TotalDays)
            {
                days++;
            }
            DateTime tmpFirstBusinessDayOfWeekDate = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day);

            switch (charType)
            {
                case ReportChartPeriodType.Hour:

                    int hours = (int)dateTo.Subtract(dateFrom).TotalHours;
                    if (dateTo.Subtract(dateFrom).TotalHours > (int)dateTo.Subtract(dateFrom).TotalHours)
                    {
                        hours++;
                    }

                    // Hour buckets are counted and clamped exactly as in the sales chart, so 3 h
                    // 30 min again gives 4 points.
                    for (int i = 0; i < hours; i++)
                    {
                        // As in the sales chart, hourly buckets step from dateFrom itself, keeping
                        // its minutes and seconds.
                        DateTime tmpDateFrom = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, dateFrom.Hour, dateFrom.Minute, dateFrom.Second)
                                                    .AddHours(i);
                        DateTime tmpDateTo = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, dateFrom.Hour, dateFrom.Minute, dateFrom.Second)
                                                    .AddHours(i + 1);

                        if (tmpDateFrom < dateFrom)
                        {
                            tmpDateFrom = dateFrom;
                        }

                        if (tmpDateTo > dateTo)
                        {
                            tmpDateTo = dateTo;
                        }

                        List<StockTransactionDTO> tmpTransactions = stockTransactions
                        .Where(stock => (stock.CreatedTime >= tmpDateFrom && stock.CreatedTime < tmpDateTo)).ToList();

                        // An empty bucket repeats the previous bucket's value instead of 0, so the
                        // series stays level across periods without stock movement.
                        ChartRecordDTO charRecord = new ChartRecordDTO
                        {
                            Name = tmpDateFrom.ToShortTimeString(),
                            Value = tmpTransactions.Count == 0 ? stock : max == true ? tmpTransactions.Max(a => a.OnHand) : tmpTransactions.Min(a => a.OnHand)
                        };
                        charts.Add(charRecord);
                        // Updating stock after each bucket lets the next empty bucket inherit this
                        // value, so buckets must be built in time order.
                        stock = charRecord.Value;
                    }
                    break;

                case ReportChartPeriodType.Day:

                    for (int i = 0; i < days; i++)
                    {
                        // These are the same unclamped midnight-to-midnight day buckets as in the
                        // sales chart.
                        DateTime tmpDateFrom = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day).AddDays(i);
                        DateTime tmpDateTo = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day).AddDays(i + 1);

                        List<StockTransactionDTO> tmpTransactions = stockTransactions
                        .Where(stock => (stock.CreatedTime >= tmpDateFrom && stock.CreatedTime < tmpDateTo)).ToList();

                        // Example with max false: OnHand values 8, 5 and 7 in one day give 5, and
                        // a following day with no transactions also shows 5.
                        ChartRecordDTO record = new ChartRecordDTO
                        {
                            Name = tmpDateFrom.ToShortDateString(),
                            Value = tmpTransactions.Count == 0 ? stock : max == true ? tmpTransactions.Max(a => a.OnHand) : tmpTransactions.Min(a => a.OnHand)
                        };
                        charts.Add(record);
                        stock = record.Value;
                    }
                    break;

                case ReportChartPeriodType.Week:

                    int weeksCount = 0;
                    // This has the same start-day rule as the sales chart, so both charts line up
                    // their weeks the same way.
                    if (tmpFirstBusinessDayOfWeekDate.DayOfWeek != startDay)
                    {
                        while (tmpFirstBusinessDayOfWeekDate.DayOfWeek != startDay)
                        {
                            tmpFirstBusinessDayOfWeekDate = tmpFirstBusinessDayOfWeekDate.AddDays(-1);
                        }
                    }
                    // Example: dateFrom on a Tuesday with startDay Sunday walks back 2 days. A
                    // span of 12.5 days from that Sunday to dateTo rounds up to 13, giving one
                    // full week plus a partial one, so 2 buckets.
                    int tmpDays = (int)Math.Ceiling(dateTo.Subtract(tmpFirstBusinessDayOfWeekDate).TotalDays);
                    weeksCount += tmpDays / 7;
                    if (tmpDays % 7 != 0)
                    {
                        weeksCount++;
                    }

                    for (int i = 0; i < weeksCount; i++)
                    {
                        DateTime tmpDateFrom = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddDays(i * 7);
                        DateTime tmpDateTo = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddDays((i + 1) * 7);

                        if (tmpDateFrom < dateFrom)
                        {
                            tmpDateFrom = dateFrom;
                        }

                        if (tmpDateTo > dateTo)
                        {
                            tmpDateTo = dateTo;
                        }

                        List<StockTransactionDTO> tmpTransactions = stockTransactions
                        .Where(stock => (stock.CreatedTime >= tmpDateFrom && stock.CreatedTime < tmpDateTo)).ToList();

                        ChartRecordDTO record = new ChartRecordDTO
                        {
                            Name = tmpDateFrom.ToShortDateString() + "-" + (tmpDateTo).ToShortDateString(),
                            Value = tmpTransactions.Count == 0 ? stock : max == true ? tmpTransactions.Max(a => a.OnHand) : tmpTransactions.Min(a => a.OnHand)
                        };
                        charts.Add(record);
                        stock = record.Value;
                    }
                    break;

                case ReportChartPeriodType.Month:

                    if (tmpFirstBusinessDayOfWeekDate.Day != 1)
                    {
                        tmpFirstBusinessDayOfWeekDate = new DateTime(dateFrom.Year, dateFrom.Month, 1);
                    }
                    // Months are counted as the calendar months the range touches, as in the
                    // sales chart.
                    int monthsCount = (dateTo.Year - tmpFirstBusinessDayOfWeekDate.Year) * 12 + dateTo.Month - tmpFirstBusinessDayOfWeekDate.Month;
                    // The month count uses the touched-month rule; with the carried value, a month
                    // without transactions shows the previous month's level.
                    if (dateTo > tmpFirstBusinessDayOfWeekDate.AddMonths(monthsCount))
                    {
                        monthsCount++;
                    }

                    for (int i = 0; i < monthsCount; i++)
                    {
                        DateTime tmpDateFrom = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddMonths(i);
                        DateTime tmpDateTo = new DateTime(tmpFirstBusinessDayOfWeekDate.Year, tmpFirstBusinessDayOfWeekDate.Month, tmpFirstBusinessDayOfWeekDate.Day).AddMonths(i + 1);

                        if (tmpDateFrom < dateFrom)
                        {
                            tmpDateFrom = dateFrom;
                        }

                        if (tmpDateTo > dateTo)
                        {
                            tmpDateTo = dateTo;
                        }

                        List<StockTransactionDTO> tmpTransactions = stockTransactions
                        .Where(stock => (stock.CreatedTime >= tmpDateFrom && stock.CreatedTime < tmpDateTo)).ToList();

                        // Labels are invariant English month abbreviations, the same as in the
                        // sales chart.
                        ChartRecordDTO charRecord = new ChartRecordDTO
                        {
                            Name = (tmpDateFrom).ToString("MMM", CultureInfo.InvariantCulture),
                            Value = tmpTransactions.Count == 0 ? stock : max == true ? tmpTransactions.Max(a => a.OnHand) : tmpTransactions.Min(a => a.OnHand)
                        };
                        charts.Add(charRecord);
                        stock = charRecord.Value;
                    }
                    break;
                default:
                    break;
            }

            return charts;

        }
    }

    #endregion
}
