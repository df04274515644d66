using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace WelsaRa.Common.Utilities
{
	public class EmailValidation
	{
		public static bool IsEmail(string inputEmail)
		{
			string pattern = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
			Regex regex = new Regex(pattern);
			if (regex.IsMatch(inputEmail))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public static bool CheckEmailAddress(string inputEmail)
		{
			bool retVal = true;

			try
			{
				// Only whether construction throws matters; a null or malformed address makes this
				// return false.
				MailAddress address = new MailAddress(inputEmail, "Testing");
			}
			catch (Exception)
			{
				retVal = false;
			}

			return retVal;
		}
	}
}
