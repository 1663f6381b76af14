/*
 * Log operations for the manager: read a page of entries, read one entry by id, or remove entries
 * by date. Each reads positional arguments from the dispatcher command, calls a Service log method
 * and raises completed or failed. Only the paged read returns a second value, the total count.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using System;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager;

internal class LogGetOp : ManagerOpBase
{
    public LogGetOp(IDispatcherCommand cmd) : base(cmd) { }
    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var filter = GetParameterAt<Log>(1);
            // Arguments that are not given fall back to the current local time and to zero for
            // page size and page number. How the service treats these values is up to LogGet.
            var fromDate = GetParameterAt<DateTime>(2, DateTime.Now);
            var pageSize = GetParameterAt<int>(3, 0);
            var pageNumber = GetParameterAt<int>(4, 0);

            var logs = Service.LogGet(filter, fromDate, pageSize, pageNumber, out var count);
            // The count from the out parameter is sent as a second completion value next to the
            // page of logs.
            RaiseCompleted(logs, count);
        }
        catch (Exception e)
        {
            RaiseFailed(e);
        }
    }
}
internal class LogGetByIdOp : ManagerOpBase
{
    public LogGetByIdOp(IDispatcherCommand cmd) : base(cmd) { }
    public override void Execute()
    {
        try
        {
            RaiseStarted();
            var logId = GetParameterAt<int>(1);

            var log = Service.LogGet(logId);
            RaiseCompleted(log);
        }
        catch (Exception e)
        {
            RaiseFailed(e);
        }
    }
}


/// <summary>
/// Removes log entries using the date at index 1, which falls back to DateTime.Now, and completes
/// with no value.
/// </summary>
internal class LogRemoveOp : ManagerHostOpBase
{
    public LogRemoveOp(IDispatcherCommand cmd) : base(cmd) { }
    public override void Execute()
    {
        try
        {
            RaiseStarted();

            var fromDate = GetParameterAt<DateTime>(1, DateTime.Now);
            Service.LogRemove(fromDate);
            RaiseCompleted();
        }
        catch (Exception e)
        {
            RaiseFailed(e);
        }
    }
}
