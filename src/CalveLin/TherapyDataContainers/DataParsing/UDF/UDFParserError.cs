using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// One problem found while decoding or parsing a packet.
    /// </summary>
    public class UDFParserError
    {
        public UDFParserError(UDFParserErrorType errorType, string message, object value, object expectedValue, bool isFatal)
        {
            this.ErrorType = errorType;
            this.Message = message;
            this.Value = value;
            this.ExpectedValue = expectedValue;
            this.IsFatal = isFatal;
        }

        public UDFParserErrorType ErrorType { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// The offending or recorded value.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// The value expected instead, such as a computed checksum.
        /// </summary>
        public object ExpectedValue { get; private set; }

        public bool IsFatal { get; private set; }
    }
}
