namespace CalveLin.TherapyDataContainers
{
    /// <summary>
    /// Tests on a therapy mode variant.
    /// </summary>
    public static class TherapyModeVariantFlagsExtensions
    {
        /// <summary>
        /// True when every flag of <paramref name="flags"/> is set in the variant.
        /// </summary>
        public static bool Has(this TherapyModeVariantFlags variant, TherapyModeVariantFlags flags)
        {
            return (variant & flags) == flags;
        }

        /// <summary>
        /// True when the variant is exactly <paramref name="flags"/>.
        /// </summary>
        public static bool Is(this TherapyModeVariantFlags variant, TherapyModeVariantFlags flags)
        {
            return variant == flags;
        }
    }
}
