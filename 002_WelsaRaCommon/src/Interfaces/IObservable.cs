using System;
using WelsaRa.Common.Enums;

namespace WelsaRa.Common.Interfaces
{
    /// <summary>
    /// Interface for an observable
    /// </summary>
    public interface IObservable
    {
        /// <summary>
        /// Registered observers are notified through IObserver.Notify.
        /// </summary>
        void Register(IObserver anObserver);
        void UnRegister(IObserver anObserver);
    }
}
