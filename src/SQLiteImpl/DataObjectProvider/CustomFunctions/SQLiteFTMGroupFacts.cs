/*
 * Defines scalar and aggregate functions that SQL statements can call once System.Data.SQLite
 * registers them through their attributes. They build a bit mask of fact numbers, pass row changes
 * on to a journal provider, check that files named by a path with a ~\ prefix exist under a media
 * directory, and locate a byte sequence inside a blob. Each function works on its arguments, plus
 * a provider field for the journal function and the thread's stored media directory for
 * IS_FILE_EXIST.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using FTM.Shared;
using FTM.Shared.CloudSerialization;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Utils;
using FTM.Shared.USN;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
	[SQLiteFunction(Name = "GROUP_FACTS_FOR_PRIVACY_TABLE", Arguments = 1, FuncType = FunctionType.Aggregate)]
	public class GroupFactsForPrivacyTable : SQLiteFunction
	{
		/// <summary>
		/// Передваем в функцию айдишники фактов
		/// </summary>
		public override void Step(object[] args, int stepNumber, ref object contextData)
		{
			// The running mask starts at 0, and only args[0] is read. Each non-null value n sets
			// bit n-1, so values 1, 3 and 3 give binary 101, which is 5.
			long contextDataAsLong = contextData != null ? (long)(contextData) : 0;

			if (args.Length == 0)
			{
				contextData = contextDataAsLong;
				return;
			}

			Int32 count = args.Length;
			Nullable<Int32> value = args[0].ToNInt32();
			if (value != null)
				contextDataAsLong = contextDataAsLong | (((Int64)1) << (value.Value - 1));

			contextData = contextDataAsLong;
		}

		public override object Final(object contextData)
		{
			// Returns the accumulated mask as it stands after the last step.
			return contextData;
		}
	}

	[SQLiteFunction(Name = "ADD_OPERATION_IN_JOURNAL", Arguments = -1, FuncType = FunctionType.Scalar)]
	public class AddOperationInJournal : SQLiteFunction
	{
		/// <summary>
		/// Null for instances built with the parameterless constructor, whose Invoke then returns 0
		/// for every call.
		/// </summary>
		private ISQLiteJournalProvider _journalPrv;

		public AddOperationInJournal()
		{
		}
		public AddOperationInJournal(ISQLiteJournalProvider journalPrv)
		{
			_journalPrv = journalPrv;
		}

		public override object Invoke(object[] args)
		{
			if (_journalPrv == null)
				return 0;
			if (args == null || args.Length < 3)
				return 0;

			// Arguments are the object type name, the operation type, the target object id, then
			// key/value pairs. The function returns 0 without a provider or with fewer than 3
			// arguments, null when the id cannot be converted, and 1 after the journal entry is
			// added.
			var objectTypeName = args[0] as string;
			var operationType = (OperationType)args[1].ToInt32();

			var targetObject = 0L;
			try
			{
				targetObject = args[2].ToInt64();
			}
			catch (Exception)
			{
				return null;
			}

			var keyVals = new Dictionary<string, object>();
			// Pairs start at index 3. With 7 arguments, the keys are args[3] and args[5] and the
			// values args[4] and args[6]; a trailing key without a value is ignored.
			for (int i = 4; i < args.Length; i += 2)
			{
				keyVals[(string)args[i - 1]] = args[i];
			}


			// The journal write runs inside the scope returned by
			// DisableInternalTransactionsCreation, which is disposed when the write ends, even on
			// an exception.
			using (_journalPrv.DisableInternalTransactionsCreation())
			{
				_journalPrv.AddOperationWithRawValues(objectTypeName, operationType, targetObject, keyVals);
			}

			return 1;
		}
	}

	[SQLiteFunction(Name = "DEBUG_COLUMN_UPDATE", Arguments = -1, FuncType = FunctionType.Scalar)]
	public class DebugColumnUpdate: SQLiteFunction
	{
		public override object Invoke(object[] args)
		{
            Convert.ToString(args[0]);
            try
            {
                args[1].ToInt64();
            }
            catch (Exception)
            {
            }

		    Convert.ToString(args[2]);
		    var e1 = args[3];
		    var e2 = args[4];
            return null;
		}
	}


	[SQLiteFunction(Name = "IS_FILE_EXIST", Arguments = 1, FuncType = FunctionType.Scalar)]
	public class IsFileExistFunction: SQLiteFunction
	{
		public override object Invoke(object[] args)
		{
			// Anything other than one non-blank string argument gives false.
			if (args == null || (args.Length != 1))
				return false;

			var fileName = args[0] as string;

			if (String.IsNullOrWhiteSpace(fileName))
				return false;

			// The media directory is the calling thread's ThreadLocalStorage<string> value, so it
			// must be set on the thread that runs the query.
			var pathToMediaDirectory = ThreadLocalStorage<string>.Value;

			var resolvedFileName = ResolveFileNameByMediaFileId(pathToMediaDirectory, fileName);

			bool isExists = true;

			try
			{
				// If File.Exists throws, the result stays true.
				isExists = System.IO.File.Exists(resolvedFileName);
			}
			catch
			{
			}

			return isExists;
		}

	    /// <summary>
	    /// Paths not starting with ~\ are returned unchanged, and a ~\ path with no media directory
	    /// gives null. Otherwise the prefix is dropped, the rest is checked by
	    /// FileUtils.GetValidatedFilePath, and the result is joined to the directory, so with
	    /// directory M, ~\sub\a.jpg becomes Path.Combine(M, validated "sub\a.jpg").
	    /// </summary>
	    public static string ResolveFileNameByMediaFileId(string pathToMediaDirectory, string fileNameOrig)
	    {
	        return fileNameOrig?.StartsWith(@"~\") != true
	            ? fileNameOrig
	            : (String.IsNullOrEmpty(pathToMediaDirectory)
	                ? null
	                : System.IO.Path.Combine(pathToMediaDirectory, FileUtils.GetValidatedFilePath(fileNameOrig.Substring(@"~\".Length))));
	    }
    }

    [SQLiteFunction(Name = "IS_FILE_NOT_EMPTY_AND_EXIST", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class IsFileNotEmptyAndExistFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // Arguments are the file name, the media directory and an optional original media id;
            // fewer than two arguments or a blank name give false.
            if (args == null || args.Length < 2)
                return false;

            var fileName = args[0] as string;

            if (fileName == null || String.IsNullOrWhiteSpace(fileName))
                return false;

            var pathToMediaDirectory = args[1] as string;

            long? mediaOriginalID = null;

            if (args.Length > 2)
                mediaOriginalID = args[2] as long?;

            var resolvedFileName = ResolveFileNameByMediaFileId(pathToMediaDirectory, fileName, mediaOriginalID);

            try
            {
                var fileInfo = new System.IO.FileInfo(resolvedFileName);
                // Zero-length files count as absent, and any exception while reading file info,
                // including from a null resolved path, gives false.
                return fileInfo.Exists && fileInfo.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static string ResolveFileNameByMediaFileId(string pathToMediaDirectory, string fileNameOrig, long? mediaOriginalID)
        {
            var fileName = fileNameOrig?.StartsWith(@"~\") != true
                ? fileNameOrig
                : (String.IsNullOrEmpty(pathToMediaDirectory)
                    ? null
                    : System.IO.Path.Combine(pathToMediaDirectory, FileUtils.GetValidatedFilePath(fileNameOrig.Substring(@"~\".Length))));

            // With an id, the id in parentheses is placed between the file name and the extension
            // returned by FileUtils, in the same directory; for id 7 the postfix is (7).
            if (mediaOriginalID.HasValue && !String.IsNullOrEmpty(fileName))
            {
                var directory = System.IO.Path.GetDirectoryName(fileName);
                var fileNameWithoutExtension = FileUtils.GetFileNameWithoutExtension(fileName);
                var extension = FileUtils.GetExtension(fileName);
                var fileIDPostfix = $"({mediaOriginalID})";

                return directory + @"\" + fileNameWithoutExtension + fileIDPostfix + extension;
            }

            return fileName;
        }
    }

    [SQLiteFunction(Name = "SEARCH_BYTES", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class SearchBytesFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // A wrong argument count gives null and a non-blob argument gives false. Otherwise the
            // result is the zero-based offset of the first match, or -1.
            if (args.Length != 2)
                return null;

            var bytes1 = args[0] as byte[];
            if (bytes1 == null)
                return false;

            var bytes2 = args[1] as byte[];
            if (bytes2 == null)
                return false;

            return Search(bytes1, bytes2);
        }


        private int Search(byte[] haystack, byte[] needle)
        {
            // Tries every start offset where the needle still fits, so an empty needle matches at
            // 0 and a longer needle gives -1. For example, searching {3,4} in {1,2,3,4} checks
            // offsets 0 to 2 and returns 2.
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                if (Match(haystack, needle, i))
                {
                    return i;
                }
            }
            return -1;
        }


        private bool Match(byte[] haystack, byte[] needle, int start)
        {
            if (needle.Length + start > haystack.Length)
            {
                return false;
            }
            for (int i = 0; i < needle.Length; i++)
            {
                if (needle[i] != haystack[i + start])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
