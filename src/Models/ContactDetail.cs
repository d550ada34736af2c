namespace FTM.Data.DF.Models
{
    /// <summary>
    /// Names used in SQL on table ContactDetail.
    /// </summary>
    public static class ContactDetail
    {
        public const string TableAlias = "cd";
        public const string GuestIDName = "GuestID";
        public const string PersonIDName = "PersonID";
    }
}
