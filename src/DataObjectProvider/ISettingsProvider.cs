/*
 * Settings provider holding named string values and sync version numbers. It has suspend and
 * resume pairs around sync version updates and an event for when the latest local date changes.
 */
using System;
using FTM.Data.DF.DataObjects;
using FTM.Shared;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface ISettingsProvider : IDataObjectProvider
	{
		long GetSyncVersion();

		long GetLatestSyncVersion();

		long? CustomSyncVersion { get; set; }

		bool TryGetValue(string name, out string value);

		void SetValue(string name, string value);

		void RemoveValue(string name);

		event EventHandler<EventArgs<DateTime>> LatestDateTimeLocalChanged;

		void SuspendUpdateSyncVersion();

		void ResumeUpdateSyncVersion();

		void SuspendUpdateLatestSyncUpdate();


		void ResumeUpdateLatestSyncUpdate();
	}
}
