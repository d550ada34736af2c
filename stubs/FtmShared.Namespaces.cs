// Replaces the outside library FTM.Shared's namespaces Commands, SortedList, Logging,
// Disposables and Helpers: a small working replacement with only the members Back end calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTM.Shared.Commands
{
    /// <summary>Title and description of one change command.</summary>
    public class CommandInfo
    {
        public CommandInfo(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public string Title { get; }

        public string Description { get; }
    }

    /// <summary>Who made a history command (no member is used by Back end).</summary>
    public enum CommandOwner
    {
    }

    /// <summary>Kind of a history command (no member is used by Back end).</summary>
    public enum CommandOperationType
    {
    }

    /// <summary>Reads the change commands (micro commands) of a macro command.</summary>
    public interface IDetailedMicroCommandInfoProvider
    {
        bool MacroCommandHasDetailedCommands(long macroCommandId, out long? singleMicroCommandId);
        bool MacroCommandHasAtLeastTwoDetailedCommands(long macroCommandId);
        IList<long> GetDetailedCommandIdentifiersByMacroCommandId(long macroCommandId, CancellationToken ct);
        CommandInfo GetDetailedCommandInfo(long microCommandId);
    }
}

namespace FTM.Shared.SortedList
{
    /// <summary>Whether a sorted list keeps or drops the given IDs.</summary>
    public enum FilterMode
    {
        Include,
        Exclude
    }
}

namespace FTM.Shared.Logging
{
    public interface ILogStream
    {
        void WriteLine(string line);
    }
}

namespace FTM.Shared.Disposables
{
    public static class Disposable
    {
        public static IDisposable Empty { get; } = new Helpers.DelegateDisposableEntity(() => { });

        /// <summary>The action runs on the first Dispose only.</summary>
        public static IDisposable Create(Action dispose) => new Helpers.DelegateDisposableEntity(dispose);
    }
}

namespace FTM.Shared.Helpers
{
    /// <summary>Runs the action on the first Dispose only.</summary>
    public class DelegateDisposableEntity : IDisposable
    {
        private Action _dispose;

        public DelegateDisposableEntity(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
