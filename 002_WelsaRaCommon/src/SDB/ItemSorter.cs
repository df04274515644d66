using System;
using System.Collections.Generic;
using System.Reflection;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
    /// <summary>
    /// Orders items by a public property named at construction, using the property value's own
    /// IComparable order.
    /// </summary>
    public class ItemSorter<TItem> : IComparer<TItem> where TItem : WelsaRaItem
    {
        private readonly PropertyInfo m_sortProperty;

        // constructor that takes the for sorting to use
        public ItemSorter(string propertyName)
        {
            Type type = typeof(TItem);

            // get the property itself
            m_sortProperty = type.GetProperty(propertyName);
        }

        // sorting method required in the interface
        public int Compare(TItem x, TItem y)
        {
            // use defaults if error established
            if (m_sortProperty == null) return 0;

            // get value of property on 'x'
            object xValue = m_sortProperty.GetValue(x, null);
            object yValue = m_sortProperty.GetValue(y, null);

            // then try ICompareable
            IComparable xComp = xValue as IComparable;
            IComparable yComp = yValue as IComparable;

            // Values that are null or not IComparable also compare equal.
            if (xComp != null && yComp != null)
            {
                return xComp.CompareTo(yComp);
            }

            return 0;
        }
    }
}
