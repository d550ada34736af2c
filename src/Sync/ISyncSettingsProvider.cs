/*
 * Declares name/value settings storage, written singly or in bulk and read back as a list.
 */
using System.Collections.Generic;
using FTM.Data.DF.Sync.DataObjects;

namespace FTM.Data.DF.Sync
{
    public interface ISyncSettingsProvider
    {
        void SetSetting(string settingName, string settingValue);
        void SetSettings(IEnumerable<Setting> settings);
        List<Setting> GetSettings();
        void AddDropTableToJournal();
    }
}
