/*
 * Toggles a foreign key check before commit, optionally limited to one table id.
 */
namespace FTM.Data.DF.Utils
{
    public interface ICheckedTransaction
    {
        void EnableCheckForeignKeysBeforeCommit(bool enable, int? tableIdToCheck);
    }
}
