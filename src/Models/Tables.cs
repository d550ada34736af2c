namespace FTM.Data.DF.Models
{
    /// <summary>
    /// Column names of tables, per table.
    /// </summary>
    public static class Tables
    {
        public static class Contact
        {
            public const string Status = "Status";
            public const string InvitationSource = "InvitationSource";
            public const string InvitationSourceType = "InvitationSourceType";
            public const string ContactDetailID = "ContactDetailID";
            public const string GuestID = "GuestID";
            public const string Hidden = "Hidden";
        }
    }
}
