using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider.Journal;

namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Change journal for the tree database. Edits are grouped into versions so they can be
	/// exchanged with an online copy of the tree.
	/// </summary>
	public interface IJournalProvider
	{
		string[] Versions { get; }

		Guid SyncId { get; }

		string CurrentJournalVersion { get; }
		/// <summary>
		/// InternalVersion is a number, separate from the string version names.
		/// </summary>
		long InternalVersion { get; }

		string VersionMergedToCloud { get; set; }

		/// <summary>
		/// ResetPendingJobId takes the job id it is meant to clear.
		/// </summary>
		string PendingJobId { get; set; }
		void ResetPendingJobId(string jobIdToReset);

		bool IsJournaling { get; }

        bool IsJournalExist();

		/// <summary>
		/// Начать журналирование изменений с определенной версии.
		/// </summary>
		string StartJournaling(Guid syncId, string startVersion = null);

		/// <summary>
		/// Установить версию, мержнутую с сетью сразу при привязке к головной версии
		/// </summary>
		/// <param name="initialMergedToCloudVersion">Версия с сетью головной версии</param>
		void SetInitialMergedToCloudVersion(string initialMergedToCloudVersion);

		/// <summary>
		/// Завершить журналирование изменения. Данные все равно будут сохранены, но при следующем
		/// запуске системы в них может быть скорректирован доступ.
		/// </summary>
		void FinishJournaling();

		/// <summary>
		/// Дозапустить жураналирование данных, если об этом попросит система.
		/// </summary>
		bool RestoreJournal(Guid syncId, string startVersion = null);

		/// <summary>
		/// Подключиться к журналу, который был создан в этом сеансе.
		/// </summary>
		/// <returns>
		/// Имя версии, привязка к которой была выполнена.
		/// </returns>
		string AttachToJournal(Guid syncId, string startVersion = null);

		bool HasChanges { get; }



		/// <summary>
		/// The bool argument carries the new value of HasChanges.
		/// </summary>
		event EventHandler<bool> HasChangesChanged;

		/// <summary>
		/// includeVersionChanges defaults to false here and throughout the ChangesFromVersion
		/// family.
		/// </summary>
		bool HasChangesFromVersion(string version, bool includeVersionChanges = false);

		/// <summary>
		/// Получить список всех изменения в этой версии. Необходимо использовать в том
		/// случае, если к этой версии еще не привязывался сервер и данные переносятся в сеть.
		/// </summary>
		/// <returns>
		/// Группировка измененией.
		/// </returns>
		List<Dictionary<string, object>> CurrentChanges();

		/// <summary>
		/// Получить версию начиная с определенной версии.
		/// <returns>
		/// Пары таблица-записи, измененные в этой версии.
		/// </returns>
		List<Dictionary<string, object>> ChangesFromVersion(string version, bool includeVersionChanges = false);

		(string currentVersionStart, string currentVersionStop, List<Dictionary<string, object>> changes) ChangesFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null);

		/// <summary>
		/// Typed-record form of CurrentChanges.
		/// </summary>
		List<JournalRecord> CurrentChangesItems();

		/// <summary>
		/// Typed-record form of ChangesFromVersion. includeVersionChanges has the same meaning in
		/// both.
		/// </summary>
		List<JournalRecord> ChangesItemsFromVersion(string version, bool includeVersionChanges = false);

		(string currentVersionStart, string currentVersionStop, List<JournalRecord> changes) ChangesItemsFromVersionAndStartNew(string version, bool includeVersionChanges = false, string nextCurrentVersion = null);

		/// <summary>
		/// applyingForVersion names the journal version that the merged records are applied for.
		/// </summary>
		void ApplyMergedChanges(IEnumerable<JournalRecord> changes, string applyingForVersion);

		/// <summary>
		/// Начать новую версию журнала. Нужно вызывать при переходе, например, с компьютера
		/// на сеть.
		/// </summary>
		string StartNewJournalVersion(string nextCurrentVersion = null);

		/// <summary>
		/// One entry per string key, each with the highest id stored under it.
		/// </summary>
		Dictionary<string, long> GetMaxIDs();

		/// <summary>
		/// Get number of records in all tables
		/// </summary>
		/// <returns></returns>
		long GetTotalRecordCount();

		void CollapseLastEmptyVersions();

		/// <summary>
		/// tablesRecordCount is optional and defaults to null.
		/// </summary>
		void EnsureCloudRelatedTablesAreCreated(IDictionary<string, long> tablesRecordCount = null);
		DateTime GetOldestRecordDate();
		/// <summary>
		/// Route Guids sent to the server through this method so they are all formatted the same
		/// way.
		/// </summary>
		string GuidToServerString(Guid guid);

		/// <summary>
		/// Matches on both the file name and the settings id.
		/// </summary>
		bool DoesJournalContainRenameFile(string renamedFile, long renamedFileSettingsId);
	}
}
