/*
 * Signature of a shell file operation over source and target path lists.
 */
using System;

using Win32API.Headers.Shell32.Enumerations;
using Win32API.Modules;

namespace GizmoShell
{
   public delegate bool ShellFileOperationDelegate(string[] pFrom, string[] pTo, FO opType, IntPtr dialogOwner);
}
