/*
 * Fetches a URL's body as UTF-8 text in up to five attempts, waiting a random 0 to 4999 ms between
 * failures and returning an empty string if all five fail.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace WelsaRa.Common.Utilities
{
	public class WebReader
	{
		public static string GetWebRequest(string url)
		{
			HttpWebResponse response = null;
			StreamReader reader = null;
			string html = string.Empty;
			int retry = 0;
			try
			{
				while (retry < 5)
				{
					try
					{
						HttpWebRequest request = GetRequest(url);
						response = (HttpWebResponse)request.GetResponse();
						Stream responseStream = response.GetResponseStream();
						reader = new StreamReader(responseStream, Encoding.UTF8);
						html = reader.ReadToEnd();
						// Setting retry to 5 ends the loop after a successful read.
						retry = 5;
					}
					catch (Exception)
					{
						retry++;

						// No pause follows the fifth failure.
						if (retry < 5)
						{
							System.Random random = new Random();
							int randomInt = random.Next(5000);
							System.Threading.Thread.Sleep(randomInt);
						}

						if (retry == 5)
						{
							html = string.Empty;
						}
					}
				}

			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}

				if (reader != null)
				{
					reader.Close();
				}
			}

			return html;
		}

		private static HttpWebRequest GetRequest(string formattedUri)
		{
			// UriKind.Absolute makes a relative or malformed URL throw, which counts as a failed
			// attempt.
			Uri uri = new Uri(formattedUri, UriKind.Absolute);
			return (HttpWebRequest) WebRequest.Create(uri);
		}
	}
}
