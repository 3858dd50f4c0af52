namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// One answered question of a post-session questionnaire.
    /// </summary>
    public class Question
    {
        /// <summary>
        /// Gets or sets the question number, starting at 1.
        /// </summary>
        public int QuestionNumber { get; set; }

        /// <summary>
        /// Gets or sets the answer value.
        /// </summary>
        public byte Answer { get; set; }
    }
}
