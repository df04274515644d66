/*
 * Holds a string as a list of (offset, chunk) pairs, each chunk at most 1000 characters, and
 * reassembles it on demand. Text can be loaded whole through Convert, or piece by piece through
 * Construct, for example from pairs written earlier by ToKeyValuePairs in "offset|chunk" form.
 * ToString rebuilds the text by writing each chunk at its offset, and the list helpers split that
 * rebuilt text again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common
{
    public class WelsaRaString
    {
        #region Fields
        private const int ChunkLength = 1000;
        private List<KeyValuePair<int, string>> m_welsaRaString;
        #endregion

        #region Constructors
        public WelsaRaString()
        {
            this.Convert(string.Empty);
        }

        public WelsaRaString(string longString)
        {
            this.Convert(longString);
        }

        /// <summary>
        /// Joins the items with the delimiter and no trailing delimiter; for example, ["a","b","c"]
        /// with ";" gives "a;b;c".
        /// </summary>
        public WelsaRaString(List<string> stringCollection, string delimiter)
        {
            StringBuilder builder = new StringBuilder();
            int collectionSize = stringCollection.Count;
            int counter = 0;

            stringCollection.ForEach(
                (item) =>
                {
                    builder.Append(item);
                    counter++;
                    if (counter < collectionSize)
                    {
                        builder.Append(delimiter);
                    }
                }
            );

            this.Convert(builder.ToString());
        }

        public WelsaRaString(List<string> stringCollection)
        {
            string delimiter = ",";
            StringBuilder builder = new StringBuilder();
            int collectionSize = stringCollection.Count;
            int counter = 0;

            stringCollection.ForEach(
                (item) =>
                {
                    builder.Append(item);
                    counter++;
                    if (counter < collectionSize)
                    {
                        builder.Append(delimiter);
                    }
                }
            );

            this.Convert(builder.ToString());
        }
        #endregion

        #region Public Functions
        public void Clear()
        {
            this.Convert(string.Empty);
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            if (m_welsaRaString.Count > 0)
            {
                m_welsaRaString.ForEach(delegate(KeyValuePair<int, string> item)
                {
                    // The builder is lengthened to reach the chunk's end; a gap between chunks is
                    // padded with '\0' characters.
                    int indexCheck = item.Key + item.Value.Length;
                    if (builder.Length < indexCheck)
                    {
                        builder.Length = indexCheck;
                    }

                    // The chunk is written over any existing text at its offset, so later pairs
                    // overwrite earlier ones. For example, (0,"abc") followed by (1,"X") gives
                    // "aXc".
                    builder.Remove(item.Key, item.Value.Length);
                    builder.Insert(item.Key, item.Value);
                });
            }

            return builder.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj is WelsaRaString)
            {
                // Two instances are equal when their rebuilt text matches, whatever their chunk
                // layout.
                return this.ToString().Equals(((WelsaRaString)obj).ToString());
            }
            else return false;
        }

        public void Convert(string value)
        {
            m_welsaRaString = new List<KeyValuePair<int, string>>();

            // For example, 2500 characters become pairs at offsets 0, 1000 and 2000 with lengths
            // 1000, 1000 and 500; an empty string gives no pairs.
            for (int i = 0; i < value.Length; i += ChunkLength)
            {
                int portion = value.Length - i;
                if (portion >= ChunkLength)
                {
                    m_welsaRaString.Add(new KeyValuePair<int, string>(i, value.Substring(i, ChunkLength)));
                }
                else
                {
                    m_welsaRaString.Add(new KeyValuePair<int, string>(i, value.Substring(i, portion)));
                }
            }
        }

        public bool IsNullOrEmpty()
        {
            bool isNullOrEmpty = false;
            if (m_welsaRaString.Count == 0 ||
                m_welsaRaString == null)
            {
                isNullOrEmpty = true;
            }

            return isNullOrEmpty;
        }

        /// <summary>
        /// This appends without clearing, so pairs build on whatever is already held, and their
        /// order decides overlaps.
        /// </summary>
        public void Construct(int index, string substring)
        {
            m_welsaRaString.Add(new KeyValuePair<int, string>(index, substring));
        }

        public List<string> ToKeyValuePairs()
        {
            List<string> returnValues = new List<string>();
            m_welsaRaString.ForEach(item => returnValues.Add(item.Key + "|" + item.Value));            
            return returnValues;
        }

        public List<string> ToListString(string delimiter)
        {
            List<string> returnValues = new List<string>();
            string stringToSplit = this.ToString();
            // Each character of the delimiter splits on its own, and empty pieces are dropped; for
            // example, "a,,b" gives ["a","b"].
            string[] splitStrings = stringToSplit.Split(delimiter.ToCharArray());

            foreach (string item in splitStrings)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    returnValues.Add(item);
                }
            }
            return returnValues;
        }

        public List<string> ToListString()
        {
            return this.ToListString(",");
        }
        #endregion
    }
}
