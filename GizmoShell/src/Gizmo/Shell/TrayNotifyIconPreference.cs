/*
 * Display preference for a tray icon, held in TrayNotifyIcon.kPreference.
 */
namespace Gizmo.Shell
{
   public enum TrayNotifyIconPreference
   {
      WhenActive = 0,
      Never = 1,
      Always = 2,
   }
}
