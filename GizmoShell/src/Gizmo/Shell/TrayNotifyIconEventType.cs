/*
 * Kinds of tray icon change, implicitly numbered 0 to 4.
 */
namespace Gizmo.Shell
{
   public enum TrayNotifyIconEventType
   {
      Add,
      Modify,
      Delete,
      SetFocus,
      SetVersion
   }
}
