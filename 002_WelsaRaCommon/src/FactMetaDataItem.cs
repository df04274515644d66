/*
 * Builds the name of a fact metadata item: SetName fills only an empty Name, using the interval
 * start in UTC to hundredths of a second, a hyphen and the fact set name.
 */
using WelsaRa.Common.AWSAccess;
using System.Xml.Schema;

namespace WelsaRa.Common
{
	public class FactMetaDataItem : WelsaRaItem
	{
		public System.DateTime StartOfInterval { get; set; }
		public System.DateTime EndOfInterval { get; set; }
		public int NumberOfFacts { get; set; }
		public string FactSetName { get; set; }
		
		public override void SetName()
		{
			if(string.IsNullOrEmpty(Name))
			{
				Name=GenerateName(StartOfInterval,FactSetName);
			}	
		}
		
		public static string GenerateName(System.DateTime intervalStart, string factSetName)
		{
			return string.Format("{0}-{1}",intervalStart.ToUniversalTime().ToString("yyyy-MM-dd-HH-mm-ss.ff"),factSetName);
		}
	}
}
