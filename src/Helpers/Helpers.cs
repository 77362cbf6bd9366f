using System;
using System.Net.Mail;

namespace EvreNia.Helpers
{
    public static class Helpers
    {
        /// <summary>
        /// True for a bare e-mail address such as "user@host.test"; a display-name form
        /// ("Name &lt;user@host&gt;"), surrounding spaces or an empty text are refused.
        /// </summary>
        public static bool isEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            try
            {
                var address = new MailAddress(email);
                return address.Address == email;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the text parses as a GUID, e.g. "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
        /// </summary>
        public static bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }
    }
}
