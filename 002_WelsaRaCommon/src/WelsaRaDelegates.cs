/*
 * Declares two delegate types, each taking one Object, inside an otherwise empty class.
 */
using System;

namespace WelsaRa.Common
{
    public class WelsaRaDelegates
    {
        public delegate void ProcessEvent(Object item);

        public delegate void WindowEvent(Object item);

        public WelsaRaDelegates()
        {
        }
    }
}
