/*
 * Tracks, for each person, which search-service matches were accepted or ignored, lists each
 * group, and adds or removes a match by its id.
 */
using System.Collections.Generic;
using FTM.Shared;
using TaldaTor.Data;

namespace FTM.Data.DF.DataObjectProvider
{
    /// <summary>
    /// Unknown is the first member, so it is the enum's default value.
    /// </summary>
    public enum SearchServiceMatchStatusType
    {
        Unknown,
        Accepted,
        Ignored
    }

    public interface ISearcheServiceHint
    {
        SearchServiceMatchStatusType StatusForMatch(string matchID, long personID);

        List<string> GetIgnoreListForPerson(long personID);

        List<string> GetAcceptedListForPerson(long personID);

        List<string> GetAllMatchesForPerson(long personID);

        bool AcceptMatchForPerson(string matchID, long personID);

        bool IgnoreMatchForPerson(string matchID, long personID);

        void RemoveMatchForPerson(string matchID, long personID);

        void RemoveMatchesForPerson(int personID);
    }
}
