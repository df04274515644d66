/*
 * Runs a background loop that executes queued window actions and relays events between the new
 * subscriber window and registered observers. Callers queue actions through AddEvent under a
 * semaphore, and each Run call swaps out the pending list and invokes them. Notify receives
 * events: a failed authentication response queues display of the new subscriber window, and window
 * notifications are rewrapped as WindowManagerEvent and passed to every registered observer.
 */
using System.Collections.Generic;
using System.Threading;
using WelsaRa.Common;
using WelsaRa.Common.Interfaces;
using static WelsaRa.Common.WelsaRaDelegates;
using WelsaRa.Forms;
using WelsaRa.Model;
using WelsaRa.Common.Enums;
namespace WelsaRa.WindowsDesktop
{
    public class WindowManager: WelsaRaThread, IObservable, IObserver
    {
        /// <summary>
        /// The manager registers itself as this decorator's observer to receive its window
        /// notifications; it is replaced once stopped.
        /// </summary>
        private NewSubscriberWindowDecorator m_newSubscriberWindowDecorator = new NewSubscriberWindowDecorator();
        /// <summary>
        /// Pending actions with their arguments; guarded by m_windowEventSemaphore and swapped for
        /// a fresh list by Run.
        /// </summary>
        private List<KeyValuePair<WindowEvent, object>> m_windowEvents = new List<KeyValuePair<WindowEvent, object>>();
        private Semaphore m_windowEventSemaphore = new Semaphore(1, 1);
        /// <summary>
        /// Keyed by the observer itself, so registering the same observer twice makes Hashtable.Add
        /// throw.
        /// </summary>
        private System.Collections.Hashtable m_observersCollection = new System.Collections.Hashtable();

        public WindowManager()  : base("WindowManager", 200)
        {
            m_newSubscriberWindowDecorator.Register(this);
            Start();
        }

        /// <summary>
        /// A stopped or stopping decorator is unregistered and replaced by a new one, and the
        /// display action is queued for Run rather than called directly.
        /// </summary>
        public void DisplayNewSubscriberWindow()
        {
            if(m_newSubscriberWindowDecorator.IsStop || m_newSubscriberWindowDecorator.IsStopped)
            {
                m_newSubscriberWindowDecorator.UnRegister(this);
                m_newSubscriberWindowDecorator = new NewSubscriberWindowDecorator();
                m_newSubscriberWindowDecorator.Register(this);
            }
            AddEvent(m_newSubscriberWindowDecorator.DisplayWindow);
        }

        public void CloseWindows()
        {
            m_newSubscriberWindowDecorator.CloseWindow();
        }

        public void Register(IObserver anObserver)
        {
            m_observersCollection.Add(anObserver, anObserver);
        }

        public void UnRegister(IObserver anObserver)
        {
            m_observersCollection.Remove(anObserver);
        }

        public void Notify(ObservableTypes observableType, object anObject)
        {
            switch(observableType)
            {
                case ObservableTypes.messageManager:
                    ProcessMessageManagerEvent(anObject as MessageManagerEvent);
                    break;
                case ObservableTypes.newSubscriberWindow:
                    ProcessNewSubscriberWindow(anObject as NewSubscriberWindowInfo);
                    break;

            }
        }

        /// <summary>
        /// Takes the list under the semaphore but runs actions after releasing it, so an action
        /// that queues another event does not block on the non-reentrant semaphore; events added
        /// meanwhile wait for the next Run.
        /// </summary>
        protected override void Run()
        {
            if(m_windowEvents.Count > 0)
            {
                m_windowEventSemaphore.WaitOne();
                List<KeyValuePair<WindowEvent, object>> currentEvents = m_windowEvents;
                m_windowEvents = new List<KeyValuePair<WindowEvent, object>>();
                m_windowEventSemaphore.Release();

                currentEvents.ForEach(delegate(KeyValuePair<WindowEvent, object> windowEvent)
                    {
                        // Entries with a null action are skipped.
                        if(windowEvent.Key != null)
                        {
                            windowEvent.Key(windowEvent.Value);
                        }
                    });
            }
        }

        protected override void EndRun()
        {
        }

        private void AddEvent(WindowEvent windowEvent)
        {
            AddEvent(windowEvent, null);
        }

        private void AddEvent(WindowEvent windowEvent, object item)
        {
            m_windowEventSemaphore.WaitOne();
            m_windowEvents.Add(new KeyValuePair<WindowEvent, object>(windowEvent, item));
            m_windowEventSemaphore.Release();
        }

        private void NotifyObservers(WindowManagerEvent windowEvent)
        {
            // Observers are called one after another on the notifying thread.
            foreach(IObserver observer in m_observersCollection.Values)
            {
                observer.Notify(ObservableTypes.windowManager, windowEvent);
            }
        }

        private void ProcessNewSubscriberWindow(NewSubscriberWindowInfo newSubInfo)
        {
            WindowManagerEvent windowEvent = new WindowManagerEvent();
            windowEvent.EventInfo = newSubInfo;
            windowEvent.ObservableType = ObservableTypes.newSubscriberWindow;
            NotifyObservers(windowEvent);
        }

        private void ProcessMessageManagerEvent(MessageManagerEvent messageEvent)
        {
            // Only a requestFailed authentication response has an effect, showing the new
            // subscriber window; other notifications are ignored.
            switch(messageEvent.NotificationType)
            {
                case MessageManagerNotificationType.authenticationResponse:
                    AuthenticationResponseItem authResponse = messageEvent.ManagerEvent as AuthenticationResponseItem;
                    switch(authResponse.AuthenticationResponseType)
                    {
                        case AuthenticationResponseType.requestFailed:
                            DisplayNewSubscriberWindow();
                            break;
                    }
                    break;
            }
        }
    }
}
