/*
 * Static helpers for several jobs. They draw random list items without replacement, read the
 * external IP from a configured URL, and turn version strings into floats with logging. They also
 * provide reversible URL-safe encodings of Base64 text and file paths, hex parsing, culture-based
 * week numbers and retried S3 uploads. The one shared state is s_threeSharpQuery, which every
 * GetThreeSharper call replaces, including the call made by each upload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Model;
using Affirma.ThreeSharp.Query;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.Utilities
{
    public class Utility
    {
        public static TType GetRandomItem<TType>(List<TType> list)
        {
            // Next(end + 1) yields an index from 0 to Count - 1. Removing the item means repeated
            // calls draw without replacement. On an empty list, index 0 is out of range and
            // list[0] throws.
            var end = list.Count - 1;
            var random = new Random();
            var rand = random.Next(end + 1);

            var item = list[rand];
            list.RemoveAt(rand);
            return item;
        }

        public static string GetExternalIP()
        {
            var IP = string.Empty;

            System.IO.Stream objStream = null;
            System.IO.StreamReader objReader = null;
            try
            {
                var client = new WebClient();

                // The whole response body is returned as is, with no trimming. Any exception from
                // the request still propagates after the finally block closes the streams.
                objStream = client.OpenRead(Properties.Settings.Default.ExternalIPAddressUrl);

                objReader = new System.IO.StreamReader(objStream);

                IP = objReader.ReadToEnd();
            }
            finally
            {
                if (objStream != null)
                {
                    objStream.Close();
                }
                if (objReader != null)
                {
                    objReader.Close();
                }
            }
            return IP;
        }

        public static float ConvertVersionToFloat(string version, string primaryEmail, string deviceID)
        {
            var versionFloat = 0f;

            // A null or empty version returns 0. The log entry names the calling method (frame 1)
            // and its parameter names, not their values, along with the email and device ID.
            if (string.IsNullOrEmpty(version))
            {
                var stackTrace = new System.Diagnostics.StackTrace();
                var stringBuilder = new System.Text.StringBuilder();
                //Method
                stringBuilder.Append("Method name: ");
                stringBuilder.AppendLine(stackTrace.GetFrame(1).GetMethod().Name);

                //Parameters
                stringBuilder.AppendLine("With parameters: ");
                var frame = stackTrace.GetFrame(1);
                var parameterInfos = frame.GetMethod().GetParameters();
                foreach (var parameterInfo in parameterInfos)
                {
                    stringBuilder.Append(parameterInfo.Name);
                    stringBuilder.AppendLine(",");
                }

                stringBuilder.Append("with email: ");
                if (string.IsNullOrEmpty(primaryEmail))
                {
                    stringBuilder.AppendLine("was empty");
                }
                else
                {
                    stringBuilder.AppendLine(primaryEmail);
                }

                stringBuilder.Append("for deviceID: ");
                if (string.IsNullOrEmpty(deviceID))
                {
                    stringBuilder.AppendLine("was empty");
                }
                else
                {
                    stringBuilder.AppendLine(deviceID);
                }

                LogException.Log(stringBuilder.ToString(), "NullVersion");
            }
            else
            {
                //Get only one "." part if exists
                try
                {
                    // Cutting at a second dot makes "1.2.3" parse as 1.2, and "1.10" and "1.1"
                    // both give 1.1. The dot is read as the decimal point in every culture.
                    var firstDotPos = version.IndexOf(".");
                    // With no dot, firstDotPos is -1, so this search starts at 0 and also finds
                    // nothing. "2" is then parsed whole.
                    var secondDotPos = version.IndexOf(".", firstDotPos + 1);
                    if (secondDotPos > 0)
                    {
                        var versionWOExtraDot = version.Remove(secondDotPos);
                        versionFloat = float.Parse(versionWOExtraDot, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        versionFloat = float.Parse(version, CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception exception)
                {
                    // A version that still fails to parse, such as "abc", is logged here and the
                    // method returns 0.
                    LogException.Log(exception, string.Format("Version: {0} Stack Trace: {1}", version,
                                                               exception.StackTrace), "WelsaRa-Common");
                }
            }
            return versionFloat;
        }

        //The following functions are to turn stuff like mail address to a string so they are compatible with URLS.

        public static string Base64Encode(string rawString)
        {
            var encodedString = string.Empty;

            // Encoding.ASCII replaces non-ASCII characters with '?', so such strings do not come
            // back unchanged from Base64Decode.
            if (!string.IsNullOrEmpty(rawString))
            {
                var asciiBytes = System.Text.Encoding.ASCII.GetBytes(rawString);

                encodedString = Convert.ToBase64String(asciiBytes);

                // '+' and '/' carry meaning in URLs, so they are swapped for '-' and '_'. Trailing
                // '=' padding is kept.
                encodedString = encodedString.Replace("+", "-");
                encodedString = encodedString.Replace("/", "_");
            }
            return encodedString;
        }

        public static string Base64Decode(string encodedString)
        {
            var clearString = string.Empty;
            if (!string.IsNullOrEmpty(encodedString))
            {
                // The swaps must be undone before decoding. Malformed input makes FromBase64String
                // throw FormatException.
                encodedString = encodedString.Replace("-", "+");
                encodedString = encodedString.Replace("_", "/");

                var rawBytes = Convert.FromBase64String(encodedString);
                clearString = System.Text.Encoding.ASCII.GetString(rawBytes);
            }
            return clearString;
        }
        
        public static string UrlEncode(string url)
        {
            return System.Web.HttpUtility.UrlEncode(url);
        }

        public static string UrlDecode(string encodedUrl)
        {
            return System.Web.HttpUtility.UrlDecode(encodedUrl);
        }

        public static string EncodeFilePath(string filePath)
        {
            var encodedFilePath = filePath;
            encodedFilePath = System.Web.HttpUtility.UrlEncode(encodedFilePath);

            //Make the first quote go away
            encodedFilePath = encodedFilePath.Replace('\'', ' ');
            // The second pass also turns the spaces made from apostrophes into '+', and escapes
            // the first pass's '%' signs. After it, the encoded text holds no spaces at all.
            encodedFilePath = System.Web.HttpUtility.UrlEncode(encodedFilePath);

            // Dots become spaces, so any space in the result stands for a dot. Example: "a.txt" is
            // unchanged by both passes and ends as "a txt".
            encodedFilePath = encodedFilePath.Replace('.', ' ');
            return encodedFilePath;
        }

        public static string EncodeFilePath(WelsaRaString filePath)
        {
            return EncodeFilePath(filePath.ToString());
        }

        public static string DecodeFilePath(string filePath)
        {
            // The steps run in reverse order. Spaces must turn back into dots before the first
            // decode, because that decode produces new spaces from '+', which the next step reads
            // as apostrophes.
            var decodedFilePath = filePath.Replace(' ', '.');
            decodedFilePath = System.Web.HttpUtility.UrlDecode(decodedFilePath);

            decodedFilePath = decodedFilePath.Replace(' ', '\'');
            decodedFilePath = System.Web.HttpUtility.UrlDecode(decodedFilePath);

            return decodedFilePath;
        }

        public static string DecodeFilePath(WelsaRaString filePath)
        {
            return DecodeFilePath(filePath.ToString());
        }

        private static int ParseHexDigit(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            throw new ArgumentException("Invalid hex character");
        }

        public static string ParseHex(string hex)
        {
            // Each pair of digits becomes one char with a code from 0 to 255; for example "1f"
            // gives char 31. Length / 2 rounds down, so an odd final digit is ignored. A non-hex
            // digit throws ArgumentException.
            var data = new char[hex.Length / 2];
            var index = 0;
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = (char)((ParseHexDigit(hex[index++]) << 4) + ParseHexDigit(hex[index++]));
            }
            return new string(data);
        }

        public static int GetWeekOfYear(DateTime date)
        {
            var ci = DateTimeFormatInfo.CurrentInfo;
            var cal = ci.Calendar;
            // The week rule and first weekday come from the current culture, so the same date can
            // get different numbers on differently configured machines.
            return cal.GetWeekOfYear(date, ci.CalendarWeekRule, ci.FirstDayOfWeek);
        }

        public static int GetWeekOfYear()
        {
            var ci = DateTimeFormatInfo.CurrentInfo;
            var cal = ci.Calendar;
            // DateTime.Now is local time, so the week reflects the machine's time zone.
            return cal.GetWeekOfYear(DateTime.Now, ci.CalendarWeekRule, ci.FirstDayOfWeek);
        }

        private static ThreeSharpQuery s_threeSharpQuery = null;

        public static bool UploadM3UtoS3(ObjectAddRequest request)
        {
            // Each upload builds a new query limited to one connection.
            var query = GetThreeSharper(1);
            var backoff = 2000; //Milliseconds
            var wasSuccessful = false;
            var repeat = 0;

            // Gives up and returns false after 20 failed attempts, thrown or answered with another status.
            while (!wasSuccessful && repeat < 20)
            {
                try
                {
                    var response = query.ObjectAdd(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        wasSuccessful = true;
                    }
                    else
                    {
                        repeat++;
                    }
                }
                catch (Exception ex)
                {
                    repeat++;
                    if (backoff <= 60000)
                    {
                        // The backoff is multiplied by the attempt count while it is at most 60000
                        // ms. Across five straight exceptions it goes 2000, 4000, 12000, 48000,
                        // then 240000, and it stays at 240000 after that.
                        backoff = backoff * repeat;
                    } 
                    Thread.Sleep(backoff);
                    // Logging happens only when an exception lands on the tenth or twentieth
                    // counted attempt.
                    if (repeat%10 == 0)
                    {
                        LogException.Log(ex, string.Format("Can't write file to S3"), "UploadingToS3");
                    }
                }
            }
            return wasSuccessful;
        }

        public static ThreeSharpQuery GetThreeSharper(int connectionLimit)
        {
            var keys = AwsKeys.GetKeys();
            var config = new ThreeSharpConfig
                             {
                                 AwsAccessKeyID = keys.GetAwsKey(),
                                 AwsSecretAccessKey = keys.GetAwsSecretKey(),
                                 IsSecure = true,
                                 ServiceType = ThreeSharpServiceType.S3,
                                 ConnectionLimit = connectionLimit,
                             };

            // The new query replaces the shared static field before it is returned.
            s_threeSharpQuery = new ThreeSharpQuery(config);
            return s_threeSharpQuery;
        }

        public static Dictionary<TType, int> FilterTopN<TType>(Dictionary<TType, int> dictionary, int topN)
        {
            // OrderByDescending is stable, so equal counts keep the dictionary's enumeration
            // order, and which tied keys survive the cut depends on that order. A topN of zero or
            // less yields an empty dictionary; a topN above the count keeps every entry.
            var topItems = dictionary
                .OrderByDescending(entry => entry.Value)
                .Take(topN);
            return topItems.ToDictionary(entry => entry.Key, entry => entry.Value);
        }
    }
}
