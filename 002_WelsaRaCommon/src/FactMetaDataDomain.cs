/*
 * A WelsaRaDomain of FactMetaDataItem, named after the fact type passed in.
 */
using WelsaRa.Common.SDB;

namespace WelsaRa.Common
{
    public class FactMetaDataDomain : WelsaRaDomain<FactMetaDataItem>
    {
        public FactMetaDataDomain(string factType)
            : base(factType)
        {
        }
    }
}
