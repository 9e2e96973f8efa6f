using System.Globalization;

namespace AlveRex.Common
{
    public static class MasterListItem
    {
        /// <summary>
        /// Gets the user id from a user field value such as "3;#Ann Lee"
        /// </summary>
        public static int FormatUserID(string userFieldValue)
        {
            return int.Parse(userFieldValue.Substring(0, userFieldValue.IndexOf(";#")), CultureInfo.InvariantCulture);
        }
    }
}
