/*
 * Holds the fixed user-facing text for license, host and configuration errors as public static
 * string fields of a static class nested in the partial Service class, so other code reads each
 * message by name, for example Service.Messages.LICENSE_EXPIRED.
 */
namespace ServerService
{
	public partial class Service
	{
		#region Const.
		/// <summary>
		/// As a static class it cannot be instantiated; its fields exist once per process and are
		/// reached only through the Service.Messages path.
		/// </summary>
		public static class Messages
		{
			// Messages captions.
			public static string LICENSE_AUTH_FAILED = ("License Authorization failed.");
			public static string LICENSE_EXPIRED = ("Your subscription has expired.");
			/// <summary>
			/// The embedded \n characters split this and the hardware-id-disabled message into
			/// separate lines wherever the text is shown as it stands.
			/// </summary>
			public static string LICENSE_HARDWARE_ID_INVALID = ("Machine hardware id does not mach the one stored in your license.\nYou will need to reset your current hardware id.");
			public static string LICENSE_HARDWARE_ID_RESERVED = ("Machine hardware id already reserved for another account.");
			public static string LICENSE_HARDWARE_ID_DISABLED = ("Machine hardware id is disabled.\n You will not be able to use the software on this machine until the hardware id is unblocked.\nPlease contact support for assistance.");
			public static string LICENSE_SUBSCRIPTION_DISABLED = ("Your subscription has been terminated.");
			public static string LICENSE_VERIFICATION_GRACE_EXPIRED = ("License verification grace period expired. You will need to reauthorize your subscription in order to use the software.");
			public static string LICENSE_INVALID_CREDENTIALS = ("Specified license credentials are invalid.");
			public static string LICENSE_MAXIMUM_CONNECTIONS_REACHED = ("Maximum connected hosts limit reached. You will need to upgrade your license to allow more connections.");
			public static string LICENSE_MESSAGE_SECURITY_ERROR = ("Message security error occurred. Please make sure that you have specified correct credentials and your system time is correctly set.");
			public static string LICENSE_DATA_NOT_FOUND = ("License could not be obtained.");
			public static string LICENSE_DATA_INVALID = ("License file is invalid or corrupt.");
			public static string LICENSE_TOKEN_NOT_FOUND = ("Authorization token not found.");
			public static string LICENSE_TOKEN_COULD_NOT_BE_READ = ("Authorization token could not be read.");
			/// <summary>
			/// From here on, the messages cover host connection rules and configuration settings
			/// rather than the license itself.
			/// </summary>
			public static string HOST_UNREGISTERED_HOST_NOT_ALLOWED = ("Unregistered host connections not allowed.");
			public static string CONFIG_ERROR_MANAGER_PASSWORD_INVALID = ("Manager password is invalid. Manager password is required.");
			public static string CONFIG_ERROR_DEFAULTS_PATH_INVALID = ("Defaults path is invalid. Check your configuration settings.");
		}

		#endregion // Const.

	}
}
