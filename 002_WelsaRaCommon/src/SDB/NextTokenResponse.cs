using System;
using System.Linq;
using System.Collections.Generic;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;

namespace WelsaRa.Common.SDB
{
    /// <summary>
    /// This class allows us to return multiple next tokens when aggregating results from multiple queries into one domain
    /// </summary>
    public class NextTokenResponse : SelectResponse
    {
        #region Members

        /// <summary>
        /// Holds tokens from several queries, so paging across an aggregated result can resume each
        /// query separately.
        /// </summary>
        private List<string> m_nextTokens;
        /// <summary>
        /// Records which domain the tokens belong to, because a token only makes sense for the
        /// query and domain it came from.
        /// </summary>
        private String m_domainName;

        #endregion

        #region Properties

        /// <summary>
        /// A list of next tokens coming from a query
        /// </summary>
        public List<string> NextTokens
        {
            get
            {
                return m_nextTokens;
            }

            set
            {
                m_nextTokens = value;
            }
        }

        /// <summary>
        /// The domain that the query is executed on
        /// </summary>
        public string DomainName
        {
            get
            {
                return m_domainName;
            }

            set
            {
                m_domainName = value;
            }
        }

        #endregion
    }
}
