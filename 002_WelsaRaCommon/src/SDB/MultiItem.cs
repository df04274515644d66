/*
 * Base item whose collection is reached only through virtual get, set and copy hooks; by
 * themselves these hooks return null and do nothing.
 */
using System.Collections.Generic;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;

namespace WelsaRa.Common.SDB
{
    public class MultiItem<TType> : WelsaRaItem
    {
        public MultiItem()
        {
            // This calls a virtual method from the constructor, so a subclass override runs before
            // that subclass's own constructor body.
            this.SetCollection(new List<TType>());
        }

        public virtual List<TType> GetCollection()
        {
            return null;
        }

        public virtual void SetCollection(List<TType> collection)
        {
        }

        public virtual void CopyItem(MultiItem<TType> itemToCopy)
        {
        }
    }
}
