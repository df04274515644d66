/*
 * Holds a dashboard user's account fields as plain settable properties and derives the inherited
 * Name from Email, so Email must be set before SetName is called.
 */
using System;
using WelsaRa.Common.AWSAccess;
using static WelsaRa.Common.Constants;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    public class DashboardUserItem : WelsaRaItem
    {
        #region Attributes

        private string email;
        public string Email { get { return email; } set { email = value; } }

        private string password;
        public string Password { get { return password; } set { password = value; } }

        private string firstName;
        public string FirstName { get { return firstName; } set { firstName = value; } }

        private string lastName;
        public string LastName { get { return lastName; } set { lastName = value; } }

        private string affiliation;
        public string Affiliation { get { return affiliation; } set { affiliation = value; } }

        /// <summary>
        /// Until assigned, this holds the YesNo enum's zero value.
        /// </summary>
        private YesNo enabled;
        public YesNo Enabled { get { return enabled; } set { enabled = value; } }

        #endregion Attributes


        public override void SetName()
        {
            // Null and empty Email both throw. The formatted text is passed as the exception's
            // parameter name, and since Email is empty at that point it carries only the label.
            if (!String.IsNullOrEmpty(Email))
                base.Name = Email;
            else
                throw new ArgumentNullException(String.Format("DashboardUserItem Email: {0}", Email));
        }
    }
}
