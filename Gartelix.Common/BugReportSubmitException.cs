/*
 * Represents a failed bug report submission as a SystemException. Its message is either passed in
 * as a string or looked up by resource name through a ResourceManager built on a given type.
 */
using System;
using System.Resources;
using System.Runtime.Serialization;

namespace Gartelix.Common
{
    [Serializable]
    public class BugReportSubmitException : SystemException, ISerializable
    {
        /// <summary>
        /// This deserialization constructor restores the message and inner exception that the base
        /// class stored in the serialized data.
        /// </summary>
        protected BugReportSubmitException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// ResourceManager(resourceSource) reads the resources named after that type's full name.
        /// An unknown resourceName gives a null message, and a missing resource set makes GetString
        /// throw before the exception exists.
        /// </summary>
        public BugReportSubmitException(Type resourceSource, string resourceName, Exception innerException)
            : base(new ResourceManager(resourceSource).GetString(resourceName), innerException)
        {
        }

        public BugReportSubmitException(Type resourceSource, string resourceName)
            : base(new ResourceManager(resourceSource).GetString(resourceName))
        {
        }

        public BugReportSubmitException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public BugReportSubmitException(string message)
            : base(message)
        {
        }

        public BugReportSubmitException()
            : base()
        {
        }
    }
}
