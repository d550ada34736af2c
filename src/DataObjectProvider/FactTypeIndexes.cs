namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Fact type IDs that queries compare with Fact.FactTypeID.
    /// </summary>
    public enum FactTypeIndexes
    {
        /// <summary>
        /// The person's gender fact (the built-in Sex fact type, ID 48).
        /// </summary>
        FactTypePerson = 48
    }
}
