/*
 * Carries a UDF parse failure together with a UDFParserErrorType reason and the value that caused
 * it.
 */
namespace CalveLin.TherapyDataContainers.Exception
{
    /// <summary>A UDF parsing error with its reason and the value that caused it.</summary>
    public class UdfException : System.Exception
    {
        /// <summary>
        /// Both shorter constructors chain to the full one, which sets the reason to Unknown and
        /// the offending value to null when they are not given.
        /// </summary>
        public UdfException(string message)
            : this(message, UDFParserErrorType.Unknown, null)
        {
        }

        public UdfException(string message, UDFParserErrorType reason)
            : this(message, reason, null)
        {
        }

        public UdfException(string message, UDFParserErrorType reason, object offendingValue)
            : base(message)
        {
            this.Reason = reason;
            this.OffendingValue = offendingValue;
        }

        /// <summary>
        /// Getter-only, so Reason and OffendingValue are fixed once the constructor sets them.
        /// </summary>
        public UDFParserErrorType Reason { get; }

        public string ErrorMessage
        {
            // Returns the base Exception.Message, which is the message passed to the constructor.
            get { return this.Message; }
        }

        public object OffendingValue { get; }
    }
}
