using System.Collections.ObjectModel;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// The therapy sessions read from one device; no two of them start at the same time.
    /// </summary>
    public class TherapySessions : Collection<TherapySession>
    {
        public TherapySessions(string interactionType)
        {
            this.InteractionType = interactionType;
        }

        /// <summary>
        /// How the sessions were obtained from the device.
        /// </summary>
        public string InteractionType { get; private set; }

        /// <summary>
        /// Rejects a session that starts at the same time as one already held.
        /// </summary>
        protected override void InsertItem(int index, TherapySession item)
        {
            foreach (TherapySession session in this)
            {
                if (session.SessionStartTime == item.SessionStartTime)
                {
                    throw new TherapyDeviceDataException(
                        string.Format("A session starting at {0} is already present", item.SessionStartTime));
                }
            }

            base.InsertItem(index, item);
        }
    }
}
