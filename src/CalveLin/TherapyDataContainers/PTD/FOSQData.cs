using System;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// The answers of a functional outcomes of sleep questionnaire taken at one time.
    /// </summary>
    public class FOSQData
    {
        /// <summary>
        /// Initializes a new instance of the FOSQData class.
        /// </summary>
        /// <param name="timestamp">The time the questionnaire was answered.</param>
        public FOSQData(DateTime timestamp)
        {
            this.Timestamp = timestamp;
            this.Questions = new List<Question>();
        }

        /// <summary>
        /// Gets the time the questionnaire was answered.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// Gets the answered questions in question order.
        /// </summary>
        public List<Question> Questions { get; private set; }
    }
}
