using System;
using System.Collections.Generic;
using System.Reflection;
using Amazon.SimpleDB.Model;

namespace WelsaRa.Common.AWSAccess
{
    /// <summary>
    /// This is the wrapper orrign
    /// </summary>
    public abstract class WelsaRaItem : Item
    {
        public string ReceiptHandle { get; set; }

        public DateTime DateTimeModified { get; set; }

        #region Constructor

        public WelsaRaItem()
        {
            this.SetPropertyDefaultValues();
        }

        #endregion

        #region methods

        /// <summary>
        /// This will be used to set the name of the item if the object was initilliazed untill the Item is saved to SDB.
        /// </summary>
        public virtual void SetName()
        {
            // Keeps an existing name, so calling this again after a load or save never replaces
            // the stored item name.
            if (string.IsNullOrEmpty(Name))
                Name = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Same first-wins rule as SetName(): a caller-chosen name is ignored once Name is
        /// non-empty.
        /// </summary>
        protected void SetName(string name)
        {
            if (string.IsNullOrEmpty(Name))
                Name = name;
        }

        /// <summary>
        /// This will set the wrapper item with the item from SDB.
        /// </summary>
        public void SetItem(Item item)
        {
            Name = item.Name;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Name))
            {
                return Name;
            }
            return base.ToString();
        }

        /// <summary>
        /// This will be called by All Item to convert the properties specified in the attribute types to the property types and
        /// this will use the property infor to clear the arrays.
        /// </summary>
        public virtual bool ConvertStringToProperty(PropertyInfo propertyInfo, string value)
        {
            //Override by the concreate class.
            return false;
        }

        /// <summary>
        /// This will be called by all Items to convert the properties to either string or list of strings and these will be 
        /// inserted into the AttributeValueType with the corresponding PropertyName. This will use the property info to access the 
        /// modified property fields 
        /// </summary>
        public virtual bool ConvertPropertyToString(PropertyInfo propertyInfo, out List<string> outValue)
        {
            // The list is always non-null, even when the method returns false, so callers can use
            // it without a null check.
            outValue = new List<string>();
            //Override by the concreate class.
            return false;
        }

        /// <summary>
        /// Runs from the base constructor before any derived constructor body, so derived
        /// initializers and constructor code can overwrite these defaults.
        /// </summary>
        private void SetPropertyDefaultValues()
        {
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo propertyInfo in properties)
            {
                // Only exact type matches are handled; nullable, bool and other property types
                // keep their CLR defaults.
                if (propertyInfo.PropertyType == typeof(string))
                {
                    propertyInfo.SetValue(this, string.Empty, null);
                }
                else if (propertyInfo.PropertyType == typeof(int))
                {
                    // Signed numeric and date properties start at their MinValue, which marks them
                    // as never assigned; uint has no negative range, so it starts at 0.
                    propertyInfo.SetValue(this, int.MinValue, null);
                }
                else if (propertyInfo.PropertyType == typeof(uint))
                {
                    propertyInfo.SetValue(this, (uint)0, null);
                }
                else if (propertyInfo.PropertyType == typeof(long))
                {
                    propertyInfo.SetValue(this, long.MinValue, null);
                }
                else if (propertyInfo.PropertyType == typeof(DateTime))
                {
                    propertyInfo.SetValue(this, DateTime.MinValue, null);
                }
                else if (propertyInfo.PropertyType == typeof(WelsaRaString))
                {
                    // Each instance gets its own WelsaRaString rather than a shared one.
                    propertyInfo.SetValue(this, new WelsaRaString(), null);
                }
                else if (propertyInfo.PropertyType == typeof(double))
                {
                    propertyInfo.SetValue(this, double.MinValue, null);
                }
            }
        }
        #endregion
    }

    public class AwsKeysItem : WelsaRaItem
    {
        public string ProductionKey { get; set; }
        public string ProductionSecretKey { get; set; }
        public string DebugKey { get; set; }
        public string DebugSecretKey { get; set; }

        #region Public Methods

        /// <summary>
        /// Always returns the production pair; the debug keys are never read here.
        /// </summary>
        public string GetAwsKey()
        {
            return ProductionKey;
        }

        public string GetAwsSecretKey()
        {
            return ProductionSecretKey;
        }

        #endregion
    }
}
