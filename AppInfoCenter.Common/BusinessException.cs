/*
 * An exception that carries two texts: the base Message for diagnostics and a separate friendly
 * message for display. Every public constructor funnels into the three-argument one, and the
 * friendly text survives runtime serialization through a matching save and restore pair under the
 * key "friendlyMessage".
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace AppInfoCenter.Common
{
    [Serializable]
    public class BusinessException : Exception, ISerializable
    {
        private readonly string friendlyMessage;

        public string FriendlyMessage
        {
            get { return friendlyMessage; }
        }

        public BusinessException(string friendlyMessage, string message)
            : this(friendlyMessage, message, null)
        {
        }

        /// <summary>
        /// Message-only forms set FriendlyMessage to an empty string, not null.
        /// </summary>
        public BusinessException(string message)
            : this(string.Empty, message, null)
        {
        }

        public BusinessException(string message, Exception innerException)
            : this(string.Empty, message, innerException)
        {
        }

        public BusinessException(string friendlyMessage, string message, Exception innerException)
            : base(message, innerException)
        {
            this.friendlyMessage = friendlyMessage;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected BusinessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the key written by GetObjectData; a stream without that key makes GetValue
            // throw.
            friendlyMessage = (string)info.GetValue("friendlyMessage", typeof(string));
        }

        #region ISerializable 成员

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("friendlyMessage", friendlyMessage);
            // The base call adds Message, the inner exception and the other standard fields so
            // they round-trip too.
            base.GetObjectData(info, context);
        }

        #endregion
    }
}
