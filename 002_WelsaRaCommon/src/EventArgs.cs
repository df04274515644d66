/*
 * Generic event-argument carriers that hold one or two read-only values, each set once in the
 * constructor. The two-value form extends the one-value form, so a handler written for
 * EventArgs<T> also accepts EventArgs<T, U> and reads only Value.
 */
using System;

namespace WelsaRa.Common {
    public class EventArgs<T> : EventArgs {
        #region Public memeber variables
        private T m_value;
        #endregion

        #region Public member functions
        public EventArgs(T value) {
            m_value = value;
        }

        public T Value {
            get { return m_value; }
        }
        #endregion Public member functions
    }

    public class EventArgs<T, U> : EventArgs<T> {
        #region Public memeber variables
        private U m_value2;
        #endregion

        #region Public member functions
        public EventArgs(T value, U value2)
            : base(value) {
            m_value2 = value2;
        }

        public U Value2 {
            get { return m_value2; }
        }
        #endregion Public member functions
    }
}
