using System;
using WelsaRa.Common.Enums;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.SQS;

namespace WelsaRa.Common
{
    /// <summary>
    /// Specialized work package for SQS requests. This class holds the PV message, along with a reference to the queue it came from
    /// and a LogginName that is used in exceptions
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <typeparam name="TQueue"></typeparam>
    public abstract class QueueWorkPackage<TItem, TQueue>
        : WorkPackage<Object>
        where TItem : WelsaRaItem, new()
        where TQueue : WelsaRaQueue<TItem>
    {
        #region Members
        /// <summary>
        /// The decoded queue item this work package carries.
        /// </summary>
        private TItem m_message;
        /// <summary>
        /// Kept so the handler can act on the same queue the message was read from.
        /// </summary>
        private TQueue m_originatingQueue;

        /// <summary>
        /// Name used to identify this package in exception messages.
        /// </summary>
        private string m_loggingName;
        #endregion

        #region Properties

        /// <summary>
        /// TItem must have a public parameterless constructor, so a queue can create an empty item
        /// before filling it from a message.
        /// </summary>
        public TItem Message
        {
            get
            {
                return m_message;
            }

            set
            {
                m_message = value;
            }
        }

        /// <summary>
        /// Set together with Message; code that uses it assumes the queue is the one Message came
        /// from.
        /// </summary>
        public TQueue OriginatingQueue
        {
            get
            {
                return m_originatingQueue;
            }

            set
            {
                m_originatingQueue = value;
            }
        }

        public string LoggingName
        {
            get
            {
                return m_loggingName;
            }

            set
            {
                m_loggingName = value;
            }
        }

        #endregion

    }

   
}
