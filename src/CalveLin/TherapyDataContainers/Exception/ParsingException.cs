namespace CalveLin.TherapyDataContainers.Exception
{
    /// <summary>An error while parsing device data.</summary>
    public class ParsingException : System.Exception
    {
        public ParsingException(string message)
            : base(message)
        {
        }
    }
}
