using System;
using System.Runtime.Serialization;

namespace Rendario.Infra.LogReader
{
    /// <summary>
    ///
    /// Summary:
    /// Represents errors that occur during logreader execution
    /// </summary>
    [Serializable()]
    public class LogReaderException : ApplicationException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serInfo"></param>
        /// <param name="ctx"></param>
        public LogReaderException(SerializationInfo serInfo, StreamingContext ctx) : base(serInfo, ctx)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public LogReaderException(String message, Exception innerException) : base(message, innerException)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public LogReaderException(String message) : base(message)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public LogReaderException() : base()
        {
        }
    }
}
