using PhoneNumbers;
using SharedLib;
using System;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;

namespace Gizmo.Server
{
    /// <summary>
    /// Checks of user supplied e-mail addresses, mobile phone numbers and tokens.
    /// </summary>
    public static class Validaton
    {
        #region CONSTANTS
        /// <summary>
        /// Length of the tokens the services issue (Guid, "N" format).
        /// </summary>
        private const int TOKEN_LENGTH = 32;
        private const int MOBILE_MIN_DIGITS = 7;
        private const int MOBILE_MAX_DIGITS = 15;
        #endregion

        public static bool IsValidEmailAddress(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
                return false;

            return MailAddress.TryCreate(emailAddress, out var address) && address.Address == emailAddress.Trim();
        }

        /// <summary>
        /// Plain check: digits with an optional leading plus and the usual separators.
        /// </summary>
        public static bool IsValidMobilePhone(string mobilePhone)
        {
            if (string.IsNullOrWhiteSpace(mobilePhone))
                return false;

            var value = mobilePhone.Trim();
            if (value.StartsWith('+'))
                value = value.Substring(1);

            if (value.Any(c => !char.IsAsciiDigit(c) && c != ' ' && c != '-' && c != '(' && c != ')'))
                return false;

            int digits = value.Count(char.IsAsciiDigit);
            return digits >= MOBILE_MIN_DIGITS && digits <= MOBILE_MAX_DIGITS;
        }

        /// <summary>
        /// Parses the number for the region (international form when the region is empty) and gives its national significant number.
        /// </summary>
        public static bool IsValidMobilePhoneWithParse(string mobilePhone, string region, out string parsedMobilePhone)
        {
            parsedMobilePhone = null;

            if (string.IsNullOrWhiteSpace(mobilePhone))
                return false;

            var value = mobilePhone.Trim();
            if (string.IsNullOrEmpty(region) && !value.StartsWith('+'))
                value = "+" + value;

            try
            {
                var util = PhoneNumberUtil.GetInstance();
                var number = util.Parse(value, string.IsNullOrEmpty(region) ? null : region);
                if (!util.IsValidNumber(number))
                    return false;

                var type = util.GetNumberType(number);
                if (type != PhoneNumberType.MOBILE && type != PhoneNumberType.FIXED_LINE_OR_MOBILE)
                    return false;

                parsedMobilePhone = util.GetNationalSignificantNumber(number);
                return true;
            }
            catch (NumberParseException)
            {
                return false;
            }
        }

        public static bool IsTokenLengthValid(string token)
        {
            return !string.IsNullOrWhiteSpace(token) && token.Length == TOKEN_LENGTH;
        }
    }

    /// <summary>
    /// Checks that a name holds no character that a file name may not hold.
    /// </summary>
    public static class ValidationFileInvalidCharacters
    {
        private static readonly char[] INVALID_CHARACTERS = "<>:\"/\\|?*".ToCharArray();

        public static bool IsValid(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            return !value.Any(c => char.IsControl(c) || INVALID_CHARACTERS.Contains(c));
        }
    }

    /// <summary>
    /// Result of a mobile phone number check.
    /// </summary>
    public enum MobilePhoneStates
    {
        Valid,
        Invalid,
        InUse,
    }

    /// <summary>
    /// Generates random confirmation codes and keys.
    /// </summary>
    public static class KeyGenerator
    {
        private const string NUMBERS = "0123456789";
        private const string ALPHANUMERIC = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string GetUniqueKey(int length, KeyGenerationCharacters characters)
        {
            var set = characters == KeyGenerationCharacters.NumbersOnly ? NUMBERS : ALPHANUMERIC;
            return RandomNumberGenerator.GetString(set, length);
        }
    }

    /// <summary>
    /// Salts and hashes user passwords through the database context (no connection is opened), so the stored credentials verify on log in.
    /// </summary>
    public static class PasswordHasher
    {
        public static byte[] GetNewSalt()
        {
            using var cx = new DAL.Contexts.DefaultDbContext(string.Empty, false);
            return cx.GetNewSalt();
        }

        public static byte[] GetHashedPassword(string password, byte[] salt)
        {
            using var cx = new DAL.Contexts.DefaultDbContext(string.Empty, false);
            return cx.GetHashedPassword(password, salt);
        }
    }
}
