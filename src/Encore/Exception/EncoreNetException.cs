namespace Encore.Exception
{
    /// <summary>A general error raised by the library.</summary>
    public class EncoreNetException : System.Exception
    {
        public EncoreNetException(string message)
            : base(message)
        {
        }
    }
}
