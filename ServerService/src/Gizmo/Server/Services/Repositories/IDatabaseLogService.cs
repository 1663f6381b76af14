/*
 * Contract for logging errors by category and wrapping exceptions; only the overload taking an
 * exception defaults the category to DEFAULT.
 */
using SharedLib;
using System;

namespace Gizmo.Server.Services.Repositories
{
    public interface IDatabaseLogService
    {
        void LogAddError(string message, Exception ex, LogCategories category = LogCategories.DEFAULT);

        void LogAddError(string message, LogCategories category);
        Exception WrapException(Exception ex);
    }
}
