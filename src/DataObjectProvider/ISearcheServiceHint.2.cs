/*
 * Declares per-person bookkeeping of search service matches, with each match id ignored or
 * accepted for a person. Matches can be looked up by status and removed singly or all at once.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{

  /// <summary>
  /// None is the zero value, so a default-initialised status reads as None.
  /// </summary>
  public enum SearchServiceMatchStatusType
  {
    None = 0,
    Ignored,
    Accepted,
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
