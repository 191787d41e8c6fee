using System;
namespace Rendario.Infra.LogReader
{
    /// <summary>
    /// Validator utility to validate a given regular expression string query
    /// </summary>
    public sealed class RegexValidator
    {
        /// <summary>
        /// The private constructor blocks instantiation, since the class has no instance members.
        /// </summary>
        private RegexValidator()
        {
        }
    }

    /// <summary>
    ///
    /// Summary:
    /// Represents errors that occur during regular expression query validation
    /// </summary>
    public class RegexException : ApplicationException
    {
        /// <summary>
        /// 0 unless set through the (message, errorCode) constructor.
        /// </summary>
        private int m_errorCode;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public RegexException(String message, Exception innerException)
            : base(message, innerException)
        {
            m_errorCode = 0;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public RegexException(String message)
            : base(message)
        {
            m_errorCode = 0;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="errorCode"></param>
        public RegexException(String message, int errorCode)
            : base(message)
        {
            // errorCode is stored as given and is not checked against the RegexParserError values.
            m_errorCode = errorCode;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public RegexException()
            : base()
        {
            m_errorCode = 0;
        }

        /// <summary>
        /// Error code if a valid RegexParserError enum type value
        /// </summary>
        public int ErrorCode
        {
            get{ return m_errorCode;}
        }

    }


}
