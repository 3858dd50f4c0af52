namespace CalveLin.TherapyDataContainers.Exception
{
    /// <summary>An error in therapy device data, such as a rejected session.</summary>
    public class TherapyDeviceDataException : System.Exception
    {
        public TherapyDeviceDataException(string message)
            : base(message)
        {
        }
    }
}
