using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace ConnectBA.Validator
{
    /// <summary>
    /// Checks the contact page's name and e-mail before they are sent to the enrollment server.
    /// </summary>
    public static class CustomerInfoValidator
    {
        private const int MinNameLength = 2;
        private const int MaxNameLength = 100;

        // 254 characters is the longest address SMTP can carry (RFC 5321).
        private const int MaxEmailLength = 254;

        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// A name is valid when, without surrounding blanks, it is 2 to 100 characters long.
        /// </summary>
        public static bool ValidateCustomerName(string name)
        {
            var trimmed = name?.Trim();
            return trimmed != null && trimmed.Length >= MinNameLength && trimmed.Length <= MaxNameLength;
        }

        /// <summary>
        /// An e-mail is valid when it is a bare local@domain.tld address (no display name, no
        /// blanks) of at most 254 characters that MailAddress parses to the same address.
        /// </summary>
        public static bool ValidateCustomerEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || email.Length > MaxEmailLength || !EmailPattern.IsMatch(email))
            {
                return false;
            }

            try
            {
                return new MailAddress(email).Address == email;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
