using System;
using WelsaRa.Common.Enums;

namespace WelsaRa.Common.Interfaces
{
    /// <summary>
    /// Interface for an observer
    /// </summary>
    public interface IObserver
    {
        /// <summary>
        /// observableType tells the observer which source sent anObject.
        /// </summary>
        void Notify(ObservableTypes observableType, object anObject);
    }
}
