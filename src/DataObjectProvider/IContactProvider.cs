/*
 * Contacts with sharing and invitations: deleting by a where filter, stopping sharing for all or
 * one email, setting invited status, and querying invitation sources, groups, person IDs and guest
 * counts.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IContactProvider : IDataObjectProvider
	{
		/// <summary>
		/// Follows the same where-clause-plus-parameters shape as the filter methods of
		/// IDataObjectProvider.
		/// </summary>
		void DeleteData(string whereFilter, params object[] parameters);
		void StopSharingAll();
		void StopSharingForEmail(string email);
		void SetInvitedStatusForEmails(IEnumerable<string> invitationSources, int status, int? emailType);
		IEnumerable<(string InvitationSource, int status)> GetInvitationSources(int? sourceType);
		IDictionary<string, IList<long>> GetGroupsAndIDs(int? status);
		IEnumerable<long> GetPersonIDs();
		ICollection<string> GetInvitationSourcesByGroupAndStatus(string guestId, int? status, int? sourceType);
		long InvitedGuestCount();
		long InvitationNotSentCount();
		Dictionary<string, (long count, string groupName)> GetGuestsGroupsDict();
		bool ContainsInvitationSource(string source);
		ICollection<string> GetHiddenInvitedGuestsSources(int? sourceType);
	}
}
