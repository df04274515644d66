/*
 * Pairs a message manager notification type with an untyped payload that observers cast according
 * to that type.
 */
using System.Xml.Serialization;

using WelsaRa.Common;

using WelsaRa.Common.Interfaces;
using WelsaRa.Common.Enums;

namespace WelsaRa.WindowsDesktop
{
    public class MessageManagerEvent
    {
        public MessageManagerNotificationType NotificationType { get; set; }
        public object ManagerEvent { get; set; }
    }
}
