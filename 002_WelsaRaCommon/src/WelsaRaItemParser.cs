using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;
using WelsaRa.Common.Enums;

namespace WelsaRa.Common
{
	/// <summary>
	/// This convertor class handles two data formattings out of the box: SimpleDB attributes and Email body
	/// If you don't need to support SimpleDB or email, you need to add that logic elsewhere
	/// </summary>
	/// 
	/// <remarks>
	/// Subclass with the custom class that subclasses WelsaRaItem, then define the custom members of the subclass for conversion

	/// Thus: 
	///		class WelsaRaItemConvertor : WelsaRaItemConvertor<WelsaRaItem>{ };
	///		class StreetSmartConvertor : WelsaRaItemConvertor<StreetSmartItem>{ };
	///		class SecureAreaConvertor : WelsaRaItemConvertor<SecureAreaItem>{ };
	///		class SecureAreaCamConvertor : WelsaRaItemConvertor<SecureAreaCamItem>{ };

	/// Then override the WelsaRaItemConvertor<StreetSmartItem> virtual functions in the StreetSmart subclass:
	/// protected override bool PopulateWelsaRaItemMemberFromString(StreetSmartItem item, string name, string value){} etc.
	/// </remarks>

	public class WelsaRaItemConvertor<TItem> where TItem : WelsaRaItem, new()
	{
		/// <summary>
		/// The ",K" suffix writes "Z" for UTC values, so DateTime.Parse reads them back as UTC and
		/// converts them to local time.
		/// </summary>
		protected const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.ff,K";

		public Type Type { get { return m_type; } }
		public HashSet<String> ReservedWords { get { return m_reservedWords; } }
		public bool PadValues { get; set; }

		protected HashSet<String> m_reservedWords = new HashSet<string>();

		protected string[] m_nameValueDelimiter = new string[1];
		protected string[] m_pairDelimiter = new string[2];

		private static string[] s_NewLine = new string[1];
		protected Type m_type;

		// all these types need custom handling in the various methods
		protected static Type m_string = typeof(string);
		protected static Type m_bool = typeof(bool);
		protected static Type m_float = typeof(float);
		protected static Type m_int = typeof(int);
		protected static Type m_uInt32 = typeof(UInt32);
		protected static Type m_long = typeof(Int64);
		protected static Type m_double = typeof(double);
		protected static Type m_dateTime = typeof(DateTime);
		protected static Type m_dictionaryStringString = typeof(Dictionary<string, string>);
		protected static Type m_dictionaryIntString = typeof(Dictionary<int, string>);
		protected static Type m_dictionaryStringInt = typeof(Dictionary<string, int>);
		protected static Type m_dictionaryIntInt = typeof(Dictionary<int, int>);
		protected static Type m_dictionaryStringDate = typeof(Dictionary<string, DateTime>);
		protected static Type m_hashSetString = typeof(HashSet<string>);
		protected static Type m_listInt = typeof(List<int>);
		protected static Type m_listString = typeof(List<string>);
		protected static Type m_listStringAndInt = typeof(List<KeyValuePair<string, int>>);
		protected static Type m_listStringAndString = typeof(List<KeyValuePair<string, string>>);
		protected static Type m_listIntAndInt = typeof(List<KeyValuePair<int, int>>);
		protected static Type m_byteArray = typeof(Byte[]);
		protected static Type m_welsaRaString = typeof(WelsaRaString);

		public WelsaRaItemConvertor()
		{
			m_type = typeof(TItem);

			// These names are never converted in any format.
			m_reservedWords.Add("Name");
			m_reservedWords.Add("Attribute");
			m_reservedWords.Add("ReceiptHandle");
			m_reservedWords.Add("DomainName");
			m_reservedWords.Add("CachedTime");

			// The newline is a static value but is filled in by each constructor. The CSV readers
			// and writers depend on it being set first.
			s_NewLine[0] = Environment.NewLine;

			m_nameValueDelimiter[0] = "..";
			m_pairDelimiter[0] = "...";
			m_pairDelimiter[1] = ",";

			// default to no padding for legacy; as new socket access is implemented in specific items CC-217
			PadValues = false;
		}

		/// <summary>
		/// Every non-reserved property is read as a string. Names whose value is null or empty are
		/// left out.
		/// </summary>
		public List<string> GetPropertyNames(TItem item)
		{
			List<string> returnValue = new List<string>();
			PropertyInfo[] info = m_type.GetProperties();

			// create our list of attributes
			foreach (PropertyInfo attrInfo in info)
			{
				if (m_reservedWords.Contains(attrInfo.Name)) continue;
				string sValue = Convert.ToString(attrInfo.GetValue(item, null));
				if (sValue == null || sValue == string.Empty || sValue.Equals("")) continue;
				returnValue.Add(attrInfo.Name);
			}
			return returnValue;
		}

		#region SimpleDB helpers
		/// <summary>
		/// Each call sets one attribute value. Collection properties are created on first use and
		/// then grow with each later call for the same name, so a multi-valued attribute arrives as
		/// repeated calls. Names that are not properties are ignored.
		/// </summary>
		public void PopulateWelsaRaItemFromStrings(TItem item, string name, string value)
		{
			ICollection<string> reuseCollection = null;

			// get the properties list
			PropertyInfo info = m_type.GetProperty(name);

			if (info != null)
			{
				if (info.PropertyType == m_string)
				{
					// WelsaRaItem string type
					info.SetValue(item, value, null);
				}
				else if (info.PropertyType == m_bool)
				{
					// It's a bool type in WelsaRaItem
					bool b = (bool)info.GetValue(item, null);
					// Only the exact text "True" gives true. Any other text, including "true",
					// gives false.
					if (value.Equals(bool.TrueString))
						b = true;
					else
						b = false;
					info.SetValue(item, b, null);
				}
				else if (info.PropertyType == m_float)
				{
					// Float type in WelsaRaItem
					info.SetValue(item, float.Parse(value), null);
				}
				else if (info.PropertyType == m_int)
				{
					// It's an int in WelsaRaItem
					info.SetValue(item, int.Parse(value), null);
				}
				else if (info.PropertyType == m_uInt32)
				{
					// It's a unit32 in WelsaRaItem
					info.SetValue(item, uint.Parse(value), null);
				}
				else if (info.PropertyType == m_long)
				{
					// It's an int64 in WelsaRaItem
					info.SetValue(item, Int64.Parse(value), null);
				}
				else if (info.PropertyType == m_double)
				{
					// It's a double in WelsaRaItem
					info.SetValue(item, double.Parse(value), null);
				}
				else if (info.PropertyType == m_byteArray)
				{
					// It's an array of bytes in WelsaRaItem
					info.SetValue(item, Convert.FromBase64String(value), null);
				}
				else if (info.PropertyType == m_dateTime)
				{
					// It's a datetime in WelsaRaItem
					try
					{
						info.SetValue(item, DateTime.Parse(value), null);
					}
					catch (Exception)
					{
						LogException.Log(string.Format("DateTime format can't be parsed: {0}", value), "WelsaRaItemConvertor");
					}
				}
				else if (info.PropertyType == m_listInt)
				{
					// It's a collection of ints in WelsaRaItem
					List<int> more = (List<int>)info.GetValue(item, null);
					if (more == null)
					{
						more = new List<int>();
						info.SetValue(item, more, null);
					}
					// Ints are appended even when repeated, while List<string> below skips
					// duplicates.
					more.Add(int.Parse(value));
				}
				else if (info.PropertyType == m_listString)
				{
					// It's a collection of strings in WelsaRaItem
					reuseCollection = (List<String>)info.GetValue(item, null);
					if (reuseCollection == null)
					{
						reuseCollection = new List<string>();
						info.SetValue(item, reuseCollection, null);
					}
					if (!reuseCollection.Contains(value))
						reuseCollection.Add(value);
				}
				else if (info.PropertyType == m_welsaRaString)
				{
					// It's an array of strings keyed by an index
					WelsaRaString welsaRaString = (WelsaRaString)info.GetValue(item, null);
					// Pairs travel as "key|value". Only the first two segments are used, so
					// anything after a second '|' is dropped.
					String[] pair = value.Split('|');
					if (pair.Length > 1)
						welsaRaString.Construct(Int32.Parse(pair[0]), pair[1]);
					else if (!string.IsNullOrEmpty(value))
						welsaRaString.Convert(value);
				}
				else if (info.PropertyType == m_listStringAndString)
				{
					List<KeyValuePair<string, string>> pairs = (List<KeyValuePair<string, string>>)info.GetValue(item, null);
					if (pairs == null)
					{
						pairs = new List<KeyValuePair<string, string>>();
						info.SetValue(item, pairs, null);
					}

					// It's an list of strings paired with strings
					string[] pair = value.Split('|');
					// A value with no '|' adds nothing to these pair lists.
					if (pair.Length > 1)
						pairs.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
				}
				else if (info.PropertyType == m_listStringAndInt)
				{
					List<KeyValuePair<string, int>> pairs = (List<KeyValuePair<string, int>>)info.GetValue(item, null);
					if (pairs == null)
					{
						pairs = new List<KeyValuePair<string, int>>();
						info.SetValue(item, pairs, null);
					}

					// It's an list of strings paired with ints
					string[] pair = value.Split('|');
					if (pair.Length > 1)
						pairs.Add(new KeyValuePair<string, int>(pair[0], Convert.ToInt32(pair[1])));
				}
				else if (info.PropertyType == m_listIntAndInt)
				{
					// List of int paired with another int
					List<KeyValuePair<int, int>> intIntList = (List<KeyValuePair<int, int>>)info.GetValue(item, null);
					if (intIntList == null)
					{
						intIntList = new List<KeyValuePair<int, int>>();
						info.SetValue(item, intIntList, null);
					}

					// It's an list ints paired with another int
					string[] pair = value.Split('|');
					if (pair.Length > 1)
						intIntList.Add(new KeyValuePair<int, int>(Convert.ToInt32(pair[0]), Convert.ToInt32(pair[1])));
				}
				else if (info.PropertyType == m_hashSetString)
				{
					// It's a set of strings in WelsaRaItem, where each one is unique
					reuseCollection = (HashSet<String>)info.GetValue(item, null);
					if (reuseCollection == null)
					{
						reuseCollection = new HashSet<string>();
						info.SetValue(item, reuseCollection, null);
					}
					reuseCollection.Add(value);
				}
				else if (info.PropertyType == m_dictionaryStringString)
				{
					// It's a dictionary of strings keyed by a string
					Dictionary<string, string> strings = (Dictionary<string, string>)info.GetValue(item, null);
					if (strings == null)
					{
						strings = new Dictionary<string, string>();
						info.SetValue(item, strings, null);
					}

					// It's an array of strings keyed by an string
					string[] pair = value.Split('|');
					// Dictionary.Add throws on a repeated key. A value with no '|' stores the key
					// with an empty string.
					if (pair.Length > 1)
						strings.Add(pair[0], pair[1]);
					else
						strings.Add(pair[0], string.Empty);
				}
				else if (info.PropertyType == m_dictionaryIntInt)
				{
					// It's a dictionary of strings keyed by an int
					Dictionary<int, int> ints = (Dictionary<int, int>)info.GetValue(item, null);
					if (ints == null)
					{
						ints = new Dictionary<int, int>();
						info.SetValue(item, ints, null);
					}

					// It's an array of strings keyed by an int
					string[] pair = value.Split('|');
					if (pair.Length > 1)
						ints.Add(int.Parse(pair[0]), int.Parse(pair[1]));
				}
				else if (info.PropertyType == m_dictionaryStringInt)
				{
					// It's a dictionary of strings keyed by a string
					Dictionary<string, int> strings = (Dictionary<string, int>)info.GetValue(item, null);
					if (strings == null)
					{
						strings = new Dictionary<string, int>();
						info.SetValue(item, strings, null);
					}

					// It's an array of strings keyed by an string
					string[] pair = value.Split('|');
					if (pair.Length > 1) strings.Add(pair[0], int.Parse(pair[1]));
				}
				else if (info.PropertyType == m_dictionaryIntString)
				{
					// It's a dictionary of strings keyed by an int
					Dictionary<int, string> ints = (Dictionary<int, string>)info.GetValue(item, null);
					if (ints == null)
					{
						ints = new Dictionary<int, string>();
						info.SetValue(item, ints, null);
					}

					// It's an array of strings keyed by an int
					string[] pair = value.Split('|');
					if (pair.Length > 1)
						ints.Add(int.Parse(pair[0]), pair[1]);
					else
						ints.Add(int.Parse(pair[0]), string.Empty);
				}
				else if (info.PropertyType == m_dictionaryStringDate)
				{
					// It's a dictionary of strings keyed by a string
					Dictionary<string, DateTime> dateTimeValue = (Dictionary<string, DateTime>)info.GetValue(item, null);
					if (dateTimeValue == null)
					{
						dateTimeValue = new Dictionary<string, DateTime>();
						info.SetValue(item, dateTimeValue, null);
					}

					// It's an array of DateTime keyed by an string
					string[] pair = value.Split('|');
					// A key with no date is stored as DateTime.MinValue, which
					// ConvertPropertyToString still writes out after UTC conversion.
					if (pair.Length > 1)
						dateTimeValue.Add(pair[0], DateTime.Parse(pair[1]));
					else
						dateTimeValue.Add(pair[0], DateTime.MinValue);
				}
				else if (info.PropertyType.IsEnum)
				{
					// We store our enum as text in SimpleDB so it's human readable in SDB Explorer
					info.SetValue(item, EnumConversion.ConvertEnum(info.PropertyType, value), null);
				}
				else
				{
					// Types not handled here go to the item itself. An ArgumentException is thrown
					// if it does not handle them either.
					if (!item.ConvertStringToProperty(info, value))
						throw new ArgumentException(string.Format("Unsupported property type {0} creating SDB attribute", info.PropertyType));
				}
			}
		}

		/// <summary>
		/// Returns zero or more strings per property. An empty list means nothing is stored for the
		/// property, and each element becomes one attribute value.
		/// </summary>
		public List<string> ConvertPropertyToString(PropertyInfo info, TItem item, bool isAddingItem)
		{
			List<string> returnValue = new List<string>();

			// DateTimeModified is stamped with the current UTC time only when adding. On update it
			// falls through to the normal DateTime branch, even if it is a string property.
			if ((info.Name == "DateTimeModified") && isAddingItem)
			{
				// set to current time when adding, leave alone when updating existing item
				returnValue.Add(DateTime.UtcNow.ToString(DATE_FORMAT));
			}
			else if (info.PropertyType == m_string)
			{
				string value = (string)info.GetValue(item, null);
				if ((value != null) && (value != string.Empty) && !value.Equals(""))
				{
					// The dot format uses ".." and "..." as delimiters, so they cannot appear
					// inside a string value. "..." is replaced first. Replacing ".." first would
					// turn "a...b" into "a .b" rather than "a b".
					if (value.Contains("..."))
						value = value.Replace("...", " ");
					if (value.Contains(".."))
						value = value.Replace("..", " ");

					returnValue.Add(value);
				}
			}
			else if (info.PropertyType == m_welsaRaString)
			{
				// It's an array of strings keyed by an index
				WelsaRaString welsaRaString = (WelsaRaString)info.GetValue(item, null);
				if (!welsaRaString.IsNullOrEmpty())
				{
					List<string> temp = welsaRaString.ToKeyValuePairs();
					temp.ForEach(delegate (String value) { returnValue.Add(value); });
				}
			}
			else if (info.PropertyType == m_int)
			{
				int value = (int)info.GetValue(item, null);
				// Int32.MinValue marks an unset int, and no attribute is written for it. UInt32
				// uses 0 as the unset marker, while long and double use their MinValue.
				if (value != Int32.MinValue)
				{
					// SDB filters when padded to 10
					if (PadValues)
						returnValue.Add(value.ToString("0000000000"));
					else
						returnValue.Add(value.ToString());
				}
			}
			else if (info.PropertyType == m_uInt32)
			{
				UInt32 value = (UInt32)info.GetValue(item, null);
				if (value != 0)
				{
					// SDB filters when padded to 10
					if (PadValues)
						returnValue.Add(value.ToString("0000000000"));
					else
						returnValue.Add(value.ToString());
				}
			}
			else if (info.PropertyType == m_long)
			{
				long value = (long)info.GetValue(item, null);
				if (value != long.MinValue)
				{
					// SDB filters when padded to 20
					if (PadValues)
						returnValue.Add(value.ToString("0000000000000000000"));
					else
						returnValue.Add(value.ToString());
				}
			}
			else if (info.PropertyType == m_double)
			{
				double value = (double)info.GetValue(item, null);
				if (value != double.MinValue)
					returnValue.Add(value.ToString());
			}
			else if (info.PropertyType == m_byteArray)
			{
				Byte[] value = (Byte[])info.GetValue(item, null);
				if (value != null)
					returnValue.Add(Convert.ToBase64String(value));
			}
			else if (info.PropertyType == m_dateTime)
			{
				DateTime value = (DateTime)info.GetValue(item, null);
				// DateTime.MinValue means unset. Other values are converted to UTC and written
				// with two fractional digits, and the K specifier adds the offset marker.
				if (value != DateTime.MinValue)
				{
					// All dates in SDB need to be UTC!
					DateTime utcTime = value.ToUniversalTime();

					returnValue.Add(utcTime.ToString(DATE_FORMAT));
				}
			}
			else if (info.PropertyType == m_listInt)
			{
				List<int> value = (List<int>)info.GetValue(item, null);
				if (value != null)
				{
					foreach (int number in value)    // Iterates through a collection.
					{
						if (number != Int32.MinValue)
							returnValue.Add(number.ToString());
					}
				}
			}
			else if (info.PropertyType == m_listString)
			{
				List<string> value = (List<string>)info.GetValue(item, null);
				if (value != null)
				{
					value.ForEach(delegate (String v) { if ((v != null) && (v != string.Empty) && !v.Equals("")) returnValue.Add(v); });
				}
			}
			else if (info.PropertyType == m_listStringAndString)
			{
				// It's an list of pairs of string paired with string
				List<KeyValuePair<string, string>> value = (List<KeyValuePair<string, string>>)info.GetValue(item, null);
				if (value != null)
				{
					value.ForEach(delegate (KeyValuePair<string, string> v)
					{
						// Pairs with an empty key or value are left out. A '|' inside a key would
						// split wrongly on the way back in.
						if ((v.Value != null) && (v.Value != string.Empty) && (v.Key != null) && (v.Key != string.Empty))
							returnValue.Add(v.Key + "|" + v.Value);
					});
				}
			}
			else if (info.PropertyType == m_listStringAndInt)
			{
				// It's an list of pairs of strins with ints
				List<KeyValuePair<string, int>> value = (List<KeyValuePair<string, int>>)info.GetValue(item, null);
				if (value != null)
				{
					value.ForEach(delegate (KeyValuePair<string, int> v) { if ((v.Key != null) && (v.Key != string.Empty)) returnValue.Add(v.Key + "|" + v.Value.ToString()); });
				}
			}
			else if (info.PropertyType == m_listIntAndInt)
			{
				// It's an list of pairs of int with another int
				List<KeyValuePair<int, int>> value = (List<KeyValuePair<int, int>>)info.GetValue(item, null);
				if (value != null)
				{
					value.ForEach(delegate (KeyValuePair<int, int> v) { if (v.Key != Int32.MinValue) returnValue.Add(v.Key.ToString() + "|" + v.Value.ToString()); });
				}
			}
			else if (info.PropertyType == m_hashSetString)
			{
				HashSet<string> sdbAttributes = (HashSet<string>)info.GetValue(item, null);
				if (sdbAttributes != null)
				{
					foreach (String str in sdbAttributes)    // Iterates through a collection.
					{
						if ((str != null) && (str != string.Empty) && !str.Equals(""))
							returnValue.Add(str);
					}
				}
			}
			else if (info.PropertyType == m_dictionaryStringString)
			{
				// It's a dictionary of strings keyed by a string
				Dictionary<string, string> strings = (Dictionary<string, string>)info.GetValue(item, null);
				if (strings != null)
				{
					// It's an array of strings keyed by an string
					foreach (KeyValuePair<string, string> more in strings)
					{
						string key = more.Key;
						string sValue = more.Value;
						if ((sValue != null) && (key != null) && (key != string.Empty))
							returnValue.Add(key + "|" + sValue);
					}
				}
			}
			else if (info.PropertyType == m_dictionaryIntInt)
			{
				// It's a dictionary of strings keyed by an int
				Dictionary<int, int> ints = (Dictionary<int, int>)info.GetValue(item, null);
				if (ints != null)
				{
					// It's an array of strings keyed by an int
					foreach (KeyValuePair<int, int> more in ints)
					{
						int k = more.Key;
						string sValue = more.Value.ToString();
						if (k != Int32.MinValue)
							returnValue.Add(k + "|" + sValue);
					}
				}
			}
			else if (info.PropertyType == m_dictionaryStringInt)
			{
				// It's a dictionary of strings keyed by an int
				Dictionary<string, int> ints = (Dictionary<string, int>)info.GetValue(item, null);
				if (ints != null)
				{
					// It's an array of strings keyed by an int
					foreach (KeyValuePair<string, int> more in ints)
					{
						string k = more.Key;
						string sValue = more.Value.ToString();
						if ((k != null) && (k != string.Empty))
							returnValue.Add(k + "|" + sValue);
					}
				}
			}
			else if (info.PropertyType == m_dictionaryIntString)
			{
				// It's a dictionary of strings keyed by an int
				Dictionary<int, string> ints = (Dictionary<int, string>)info.GetValue(item, null);
				if (ints != null)
				{
					// It's an array of strings keyed by an int
					foreach (KeyValuePair<int, string> more in ints)
					{
						string k = more.Key.ToString();
						string sValue = more.Value;
						if ((sValue != null) && (k != null) && (k != string.Empty))
							returnValue.Add(k + "|" + sValue);
					}
				}
			}
			else if (info.PropertyType == m_dictionaryStringDate)
			{
				// It's a dictionary of datetimes keyed by a string
				Dictionary<string, DateTime> datetimes = (Dictionary<string, DateTime>)info.GetValue(item, null);
				if (datetimes != null)
				{
					// It's an array of strings keyed by a string
					foreach (KeyValuePair<string, DateTime> more in datetimes)
					{
						string k = more.Key.ToString();
						DateTime dateValue = more.Value;

						// All dates in SDB need to be UTC!
						dateValue = dateValue.ToUniversalTime();

						string sValue = dateValue.ToString(DATE_FORMAT);
						if ((sValue != null) && (k != null) && (k != string.Empty))
							returnValue.Add(k + "|" + sValue);
					}
				}
			}
			else if (info.PropertyType.IsEnum)
			{
				Enum value = (Enum)info.GetValue(item, null);
				// Don't add blank enums
				if (!value.ToString().Equals("unknown"))
					returnValue.Add(value.ToString());
			}
			else
			{
				// The item fills returnValue itself when it handles the type.
				if (!item.ConvertPropertyToString(info, out returnValue))
					throw new ArgumentException(string.Format("Cannot convert {0} to string", info.Name));
			}
			return (returnValue);
		}
		#endregion

		#region Dot format helpers
		// dot output easy to parse by devices
		public string CreateContentFromWelsaRaItem(TItem item)
		{
			PropertyInfo[] info = Type.GetProperties();
			StringBuilder messageBody = new StringBuilder();

			// append all that other stuff...
			foreach (PropertyInfo attrInfo in info)
			{
				if (ReservedWords.Contains(attrInfo.Name)) continue;
				List<string> values = ConvertWelsaRaItemPropertyToString(attrInfo, item);
				if (values == null)
				{
					// Not a custom type add, so try the default convertors
					values = ConvertPropertyToString(attrInfo, item, true);
				}
				if (values.Count > 0)
				{
					// add in the attribute
					values.ForEach(delegate (String value)
					{
						if (messageBody.Length > 0)
							messageBody.Append(m_pairDelimiter[0]);
						messageBody.Append(attrInfo.Name);
						messageBody.Append(m_nameValueDelimiter[0]);
						messageBody.Append(value);
					});
				}
			}
			return messageBody.ToString();
		}

		/// <summary>
		/// Returns null rather than throwing when the content is malformed. That includes a
		/// duplicate dictionary key, because Dictionary.Add throws ArgumentException.
		/// </summary>
		public TItem CreateWelsaRaItemFromContent(string content)
		{
			TItem item;
			try
			{
				item = new TItem();
				ParseDotFormat(content, item);
			}
			catch (ArgumentException)
			{
				item = default(TItem);
			}
			return item;
		}
		#endregion

		#region CSV helpers
		// csv output easy to view in spreadsheets and use sql loader
		public string CreateCSVFromWelsaRaItem(List<TItem> items)
		{
			PropertyInfo[] info = Type.GetProperties();
			StringBuilder columns = new StringBuilder();
			StringBuilder csv = new StringBuilder();

			bool columnsAdded = false;
			bool newRow = false;
			items.ForEach(delegate (TItem item)
			{
				// Items without a name get one before their row is written.
				if (string.IsNullOrEmpty(item.Name))
					item.SetName();

				if (csv.Length > 0)
					csv.Append(s_NewLine[0]);
				newRow = true;
				// append all that other stuff...
				foreach (PropertyInfo attrInfo in info)
				{
					if (ReservedWords.Contains(attrInfo.Name)) continue;
					List<string> values = ConvertWelsaRaItemPropertyToString(attrInfo, item);
					if (values == null)
					{
						// Not a custom type add, so try the default convertors
						values = ConvertPropertyToString(attrInfo, item, true);
					}

					// Add a column ONCE per CSV for all items
					if (!columnsAdded)
					{
						if (columns.Length > 0)
							columns.Append(",");
						columns.Append(attrInfo.Name);
					}

					if (values.Count > 0)
					{
						if ((csv.Length > 0) && !newRow)
							csv.Append(",");
						// A property with several values is wrapped in one pair of quotes, and
						// each value is escaped and joined with commas inside them.
						if (values.Count > 1)
							csv.Append("\"");

						StringBuilder attributeValue = new StringBuilder();
						values.ForEach(delegate (String value)
						{
							if (attributeValue.Length > 0)
								attributeValue.Append(",");
							attributeValue.Append(Escape(value));
						});

						// remove newlines
						if (attributeValue.ToString().Contains(s_NewLine[0]))
						{
							attributeValue = new StringBuilder(attributeValue.ToString().Replace(s_NewLine[0], string.Empty));
						}

						// hand a single "
						if (attributeValue.Equals("\""))
						{
							csv.Append("\"" + "\"");
						}
						else
						{
							csv.Append(attributeValue); 
						}

						if (values.Count > 1)
							csv.Append("\"");
					}
					else
					{
						if (!newRow)
							csv.Append("," + "\"" + "\"");
						else
							csv.Append("\"" + "\"");
					}
					newRow = false;
				}
				columnsAdded = true;
			});

			// add the new line for the header and put all the columns in there
			columns.Append(s_NewLine[0]);
			columns.Append(csv.ToString());

			return columns.ToString();
		}

		// csv output easy to view in spreadsheets and use sql loader
		public string CreateCSVFromWelsaRaItem(TItem item)
		{
			bool isAddingItem = string.IsNullOrEmpty(item.Name);
			if (isAddingItem)
				item.SetName();

			PropertyInfo[] info = Type.GetProperties();

			StringBuilder columns = new StringBuilder();
			StringBuilder csv = new StringBuilder();

			// append all that other stuff...
			foreach (PropertyInfo attrInfo in info)
			{
				if (ReservedWords.Contains(attrInfo.Name)) continue;
				List<string> values = ConvertWelsaRaItemPropertyToString(attrInfo, item);
				if (values == null)
				{
					// Not a custom type add, so try the default convertors
					values = ConvertPropertyToString(attrInfo, item, true);
				}

				if (values.Count > 0)
				{
					// Add a column
					if (columns.Length > 0)
						columns.Append(",");
					columns.Append(attrInfo.Name);

					// add a value to the row
					if (csv.Length > 0)
						csv.Append(m_pairDelimiter[1]);
					if (values.Count > 1)
						csv.Append("\"");

					StringBuilder attributeValue = new StringBuilder();
					values.ForEach(delegate (String value)
					{
						if (attributeValue.Length > 0)
							attributeValue.Append(",");
						attributeValue.Append(Escape(value));
					});
					csv.Append(attributeValue);

					if (values.Count > 1)
						csv.Append("\"");
				}
			}
			// add the new line for the header and put all the columns in there
			columns.Append(s_NewLine[0]);
			columns.Append(csv.ToString());

			return columns.ToString();
		}

		public TItem CreateWelsaRaItemFromCSV(string csv)
		{
			// break at first new line
			int nextPair = csv.IndexOf(s_NewLine[0]) + (s_NewLine[0].Length - 1);

			// Grab the header
			List<string> columns = GetCSVValues(csv.Substring(0, nextPair - (s_NewLine[0].Length - 1)));

			// Grab our fields
			var fields = GetCSVValues(csv.Substring(nextPair + 1));
			var item = new TItem();

			int index = 0;
			columns.ForEach(delegate (string column)
			{
				var value = fields[index];
				// A quoted field holds several values, and each one is added separately.
				if (value.StartsWith("\"") && value.EndsWith("\""))
				{
					// start at one, drop off the last character
					List<string> values = GetCSVValues(value.Substring(1, value.Length - 2));
					values.ForEach(delegate (string v) { AddParameterToItem(column, v, item); });
				}
				else
				{
					AddParameterToItem(column, value, item);
				}
				index++;
			});

			return item;
		}

		/// <summary>
		/// Each line after the header becomes one item; an empty line, such as the one after a
		/// final newline, holds none. Items are filled column by column.
		/// </summary>
		public List<TItem> CreateWelsaRaItemsFromCSV(string csv)
		{
			List<TItem> returnValue = new List<TItem>();

			// break into rows
			string[] rows = csv.Split(s_NewLine, StringSplitOptions.None);

			// Grab the columns
			List<string> columnHeader = GetCSVValues(rows[0]);

			// Grab our fields
			List<List<string>> rowValues = new List<List<string>>();
			for (int i = 1; i < rows.Length; i++)
			{
				if (rows[i].Length == 0) continue;
				rowValues.Add(GetCSVValues(rows[i]));
				TItem item = new TItem();
				returnValue.Add(item);
			}

			// Go by column
			int columnIndex = 0;
			int rowIndex = 0;
			columnHeader.ForEach(delegate (string column)
			{
				// Go by row
				rowIndex = 0;
				rowValues.ForEach(delegate (List<string> row)
				{
					var item = returnValue[rowIndex];
					var value = row[columnIndex];

					if (value.StartsWith("\"") && value.EndsWith("\""))
					{
						// A bare "" stands for an empty property and adds nothing.
						if (value.Length > 2)
						{
							// start at one, drop off the last character
							List<string> values = GetCSVValues(value.Substring(1, value.Length - 2));
							values.ForEach(delegate (string v) { AddParameterToItem(column, v, item); });
						}
					}
					else
					{
						AddParameterToItem(column, value, item);
					}
					rowIndex++;
				});
				columnIndex++;
			});

			return returnValue;
		}

		// values are comma delimitied with a quote escaped
		private List<string> GetCSVValues(string csv)
		{
			List<string> returnValue = new List<string>();

			int endIndex = 0;

			// Look for a quote at the begining, if we see one, lok for the ending
			int index = 0;
			if (csv[index].Equals('\"'))
			{
				// find the end quote and the comma after it, as the loop below does
				endIndex = csv.IndexOf("\",") + 1;
				if (endIndex == 0)
				{
					endIndex = csv.Length;
				}
			}
			else
			{
				// find the first column that isn't escaped
				endIndex = csv.IndexOf(',');
				if (endIndex < 0)
				{
					endIndex = csv.Length;
				}
				else
				{
					// check if the character before is escaped
					while (csv[endIndex - 1].Equals('\\'))
					{
						// found escape character, keep looking
						endIndex = csv.IndexOf(',', endIndex + 1);
						if (endIndex < 0)
						{
							endIndex = csv.Length;
							break;
						}
					}
				}
			}

			while (index < csv.Length)
			{
				string str = Unescape(csv.Substring(index, endIndex - index));
				returnValue.Add(str);
				index = endIndex + 1;

				if (index < csv.Length)
				{
					char indexChar = csv[index];
					if (indexChar.Equals('\"'))
					{
						// find the quote and comma: if this is a double quote, it's escaped and doesn't count.
						endIndex = csv.IndexOf("\",", index) + 1;
						if (endIndex == 0)
						{
							endIndex = csv.Length;
						}
					}
					else
					{
						// check if the character before is escaped
						endIndex = csv.IndexOf(',', index);
						if (endIndex < 0)
						{
							endIndex = csv.Length;
						}
						else
						{
							// check if the character before is escaped
							while (csv[endIndex - 1].Equals('\\'))
							{
								// found escape character, keep looking
								endIndex = csv.IndexOf(',', endIndex + 1);
								if (endIndex < 0)
								{
									endIndex = csv.Length;
									break;
								}
							}
						}
					}
				}
			}
			return returnValue;
		}

		/// <summary>
		/// For example, a,b becomes "a\,b", a\b becomes a\\b, and say "hi" becomes "say ""hi""".
		/// Unescape reverses the doubled quotes, the backslash-commas and the doubled backslashes.
		/// </summary>
		public static string Escape(string value)
		{
			// Backslashes are doubled first, so the escapes added below stay single.
			value = value.Replace("\\", "\\\\");
			if (value.Contains("\""))
			{
				// replace " with ""
				value = value.Replace("\"", "\"\"");

				if (value.Contains(","))
				{
					value = value.Replace(",", "\\,");
				}

				// always wrap in quotes since we had one to escape
				value = string.Format("\"{0}\"", value);
			}
			else if (value.Contains(","))
			{
				// wrap in quotes and replace comma with "," and escape it so it's not seen as a comma
				value = value.Replace(",", "\\,");
				value = string.Format("\"{0}\"", value);
			}
			return value;
		}

		public static string Unescape(string value)
		{
			// Quoted fields only have their doubled quotes collapsed. Their escaped commas are
			// left in place for the inner split in the readers.
			if (value.StartsWith("\"") && value.EndsWith("\""))
			{
				// Just drop the quotes, they are handled later
				return value.Replace("\"\"", "\"");
			}
			else
			{
				return value.Replace("\"\"", "\"").Replace("\\,", ",").Replace("\\\\", "\\");
			}
		}
		#endregion

		/// <summary>
		/// The subclass hook runs first. Only properties it does not claim fall back to the
		/// built-in type conversions.
		/// </summary>
		private void AddParameterToItem(string key, string value, TItem item)
		{
			// Call the item to convert first, maybe the convertor handles it and if so we are done
			if (PopulateWelsaRaItemMemberFromString(item, key, value))
				return;

			PopulateWelsaRaItemFromStrings(item, key, value);
		}

		// Split EmailBody (dotencoded string).
		public void ParseDotFormat(string dotencoded, TItem item)
		{
		    // 0: reading key
		    // 1: got first dot. 
		    // 2: reading value
		    // 3: got first . in value
		    // 4: got final "." -> save K,V pair.

		    var mode = 0;
		    var len = dotencoded.Length;
		    var builder = new StringBuilder();
		    var key = "";
		    var val = "";

		    // Key and value are read one character at a time. A key ends at "..", a value ends at
		    // "...", and a lone dot is kept as text. For example, "Id..7...Tag..a.b" gives Id=7
		    // and Tag=a.b.
		    for (var i = 0; i < len; i++)
		    {
		        var chr = dotencoded[i];
		        switch (mode)
		        {
		            case 0:
		                if (chr == '.')
		                {
		                    mode = 1;
		                }
		                else
		                {
		                    builder.Append(chr);
		                }
		                break;

		            // A second dot after a key ends the key. Any other character means the first
		            // dot belonged to the key, so it is put back.
		            case 1:
		                if (chr == '.')
		                {
		                    // An empty key such as "..x" throws. CreateWelsaRaItemFromContent
		                    // turns that into a null item.
		                    if (builder.Length > 0)
		                    {
		                        key = builder.ToString();
		                        builder.Length = 0;
		                        mode = 2;
		                    }
		                    else
		                    {
		                        throw new ArgumentException("DOT parsing failed: Empty key at pos " + i);
		                    }
		                }
		                else
		                {
		                    builder.Append('.').Append(chr);
		                    mode = 0;
		                }
		                break;

		            case 2:
		                if (chr == '.')
		                {
		                    mode = 3;
		                }
		                else
		                {
		                    builder.Append(chr);
		                }
		                break;

		            // One dot inside a value is kept unless a second one follows.
		            case 3:
		                if (chr == '.')
		                {
		                    mode = 4;
		                }
		                else
		                {
		                    builder.Append('.').Append(chr);
		                    mode = 2;
		                }
		                break;

		            // After ".." a third dot ends the value. Any other character means the two
		            // dots were text, so both are put back.
		            case 4:
		                if (chr == '.')
		                {
		                    // An empty value throws instead of storing an empty string.
		                    if (builder.Length > 0)
		                    {
		                        val = builder.ToString();
		                        builder.Length = 0;
		                        AddParameterToItem(key, val, item);

		                        key = "";
		                        val = "";
		                        mode = 0; // on to reading next line...
		                    }
		                    else
		                    {
		                        throw new ArgumentException("DOT Parseing Failed: Empty value at pos " + i);
		                    }
		                }
		                else
		                {
		                    builder.Append("..").Append(chr);
		                    mode = 2;
		                }
		                break;

		            default:
		                throw new Exception("XX PROGRAMMERS ERROR XX (" + mode + ") : " + dotencoded);
		        }
		    }

		    // The last pair may lack its closing "...". The dots already consumed in mode 3 or 4
		    // are put back, so "K..v.." stores "v..".
		    if (key.Length > 0 && builder.Length > 0 && mode >= 2) // tolerate tags at end without \r\n
		    {
		        if (mode > 2) builder.Append('.');
		        if (mode > 3) builder.Append('.');
		        AddParameterToItem(key, builder.ToString(), item);
		    }
		    else if (key.Length > 0 || builder.Length > 0)
		    {
		        throw new ArgumentException("DOT Parsing Failed: Trailing key");
		    }
		}

		// this will need to be overriden when a subclass uses a custom type
		protected virtual bool PopulateWelsaRaItemMemberFromString(TItem item, string name, string value)
		{
			return false;
		}

		/// <summary>
		/// Returning null means "not handled". Returning an empty list means handled with no
		/// values.
		/// </summary>
		protected virtual List<string> ConvertWelsaRaItemPropertyToString(PropertyInfo info, TItem item)
		{
			return null;
		}
	}
}
