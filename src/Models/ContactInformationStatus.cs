namespace FTM.Data.DF.Models
{
    /// <summary>
    /// Invitation state of a contact (Contact.Status).
    /// </summary>
    public enum ContactInformationStatus
    {
        NotInvited = 0,
        Invited = 1
    }
}
