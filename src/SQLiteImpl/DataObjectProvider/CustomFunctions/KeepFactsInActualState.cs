/*
 * Registers custom SQLite functions that SQL statements call by the name in each SQLiteFunction
 * attribute. They cover an aggregate that folds integer type codes into a 64-bit mask, a scalar
 * that writes a journal record through an injected journal provider, and scalars that check
 * whether a media file exists, optionally non-empty and with an original-ID suffix. A
 * byte-sequence search over blobs completes the set. Arguments arrive as boxed values and are
 * converted with IntegralUnboxing. Both file checks share one rule: a name starting with "~\" is
 * relative to a media directory, and any other name is used as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;
using FTM.Shared;
using FTM.Data.DF.Utils;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    //Групировка имен свойств для последующей вставки в таблицу с данными соответствующих значений.
    [SQLiteFunction(Name = "GROUP_FACTS_FOR_PRIVACY_TABLE", Arguments = 1, FuncType = FunctionType.Aggregate)]
    public class GroupFactsForPrivacyTable: SQLiteFunction
    {
        /// <summary>
        /// Called once per row of the group, with contextData carrying the mask between calls and
        /// starting as null. Each non-null type sets bit type-1, so types 1 to 64 map to bits 0 to
        /// 63. For rows with types 1, 3 and 3 the mask goes 1, then 5, then stays 5, because a
        /// repeated type sets the same bit.
        /// </summary>
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
            //Конвертируем накапливаемое значение
            Int64 res = (contextData != null ? (Int64) contextData : 0);
            if (args.Length == 0)
            {
                contextData = res;
                return;
            }

            Int32? type = IntegralUnboxing.ToNInt32(args[0]);
            if (type != null)
                res |= ((Int64) 1 << (type.Value - 1));

            contextData = res;
        }

        /// <summary>
        /// If Step never ran, contextData is still null and that null is returned.
        /// </summary>
        public override object Final(object contextData) //Конечный результат
        {
            return contextData;
        }
    }

    /// <summary>
    /// Добавить операцию в журнал.
    /// args[0]: имя таблицы
    /// args[1]: operationType.
    /// args[2]: ID объекта.
    /// args[3 ... N]: пары имя колонки, значение
    /// возвращает 1
    /// </summary>
    [SQLiteFunction(Name = "ADD_OPERATION_IN_JOURNAL", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class AddOperationInJournal : SQLiteFunction
    {

        /// <summary>
        /// Receives the journal records; when null, as after the parameterless constructor, Invoke
        /// writes nothing and returns 0.
        /// </summary>
        private ISQLiteJournalProvider _journalPrv;

        public AddOperationInJournal()
        {
        }

        public AddOperationInJournal(ISQLiteJournalProvider journalPrv)
        {
            _journalPrv = journalPrv;
        }


        /// <summary>
        /// Returns 0 when there is no provider or fewer than three arguments, null when the object
        /// ID cannot be converted to Int64, and 1 after the record is written.
        /// </summary>
        public override object Invoke(object[] args)
        {
            if (_journalPrv == null)
                return 0;

            if (args == null || args.Length < 3)
                return 0;

            string dbTableName = args[0] as string;
            Journal.OperationType opType = (Journal.OperationType)IntegralUnboxing.ToInt32(args[1]);
            Int64 objId = 0;

            try
            {
                objId = IntegralUnboxing.ToInt64(args[2]);
            }
            catch (Exception)
            {
                return null;
            }

            // Arguments from index 3 on are read as name/value pairs. With seven arguments the
            // pairs are (3,4) and (5,6); with six, args[5] has no value and is ignored. A repeated
            // column name keeps its last value.
            Dictionary<string, object> colNameToValues = new Dictionary<string, object>();

            for (int i = 4; i < args.Length; i += 2)
                colNameToValues[(string) args[i - 1]] = args[i];

            // The suppression scope is disposed right after the write, so it covers only this one
            // journal call.
            using (_journalPrv.DisableInternalTransactionsCreation())
            {
                _journalPrv.AddOperationWithRawValues(dbTableName, opType, objId, colNameToValues);
            }

            return 1;
        }
    }

    [SQLiteFunction(Name = "DEBUG_COLUMN_UPDATE", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class DebugColumnUpdate : SQLiteFunction
    {

        public DebugColumnUpdate()
        {
        }

        public override object Invoke(object[] args)
        {
            var tableName = Convert.ToString(args[0]);
            Int64 objId = 0;
            try
            {
                objId = IntegralUnboxing.ToInt64(args[1]);
            }
            catch (Exception)
            {
            }
            var colName = Convert.ToString(args[2]);
            object oldVal = args[3];
            object newVal = args[4];
            return null;
        }
    }

    [SQLiteFunction(Name = "IS_FILE_EXIST", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class IsFileExistFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
                return false;

            string fileNameOrig = args[0] as string;

            if (string.IsNullOrWhiteSpace(fileNameOrig))
                return false;

            // The media directory comes from ThreadLocalStorage<string>.Value, so it must be set
            // on the thread running the SQL statement. If it is empty and the name starts with
            // "~\", the resolved name is null and File.Exists reports false.
            string fileName = ResolveFileNameByMediaFileId(ThreadLocalStorage<string>.Value, fileNameOrig);

            var res = true;

            try
            {
                res = File.Exists(fileName);
            }
            catch
            {
            }

            return res;
        }

        /// <summary> Получить имя файла по имени файла относительно директории с данными или абсолютное имя файла.
        /// </summary>
        /// <remarks> Если fileNameOrig начинается на символ "~\", то вернет путь относительно pathToMediaDirectory.
        /// </remarks>
        public static string ResolveFileNameByMediaFileId(string pathToMediaDirectory, string fileNameOrig)
        {
            // Names not starting with "~\", including null, pass through unchanged. For
            // "~\a\b.jpg" the result is the directory combined with the validated form of
            // "a\b.jpg". Without a directory a relative name has no anchor, so null is returned.
            if(fileNameOrig?.StartsWith("~\\") != true)
                return fileNameOrig;

            if(!string.IsNullOrEmpty(pathToMediaDirectory))
                return
                    Path.Combine(pathToMediaDirectory, FileUtils.GetValidatedFilePath(fileNameOrig.Substring("~\\".Length)));
            return null;
        }
    }

    [SQLiteFunction(Name = "IS_FILE_NOT_EMPTY_AND_EXIST", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class IsFileNotEmptyAndExistFunction : SQLiteFunction
    {
        /// <summary>
        /// Expects the file name, the media directory and an optional original ID. Returns true
        /// only for an existing file longer than zero bytes, and false for bad arguments or any
        /// failure while inspecting the file, such as FileInfo rejecting a null resolved name.
        /// </summary>
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length < 2)
                return false;

            string fileNameOrig = args[0] as string;

            if (fileNameOrig == null || string.IsNullOrWhiteSpace(fileNameOrig))
                return false;
        
            string pathToData = args[1] as string;
        
            long? origId = null;
            // The third argument counts only if it arrives as a 64-bit integer; any other type
            // leaves origId null and the plain name is checked.
            if(args.Length > 2)
                origId = args[2] as long?;

            string fileName = ResolveFileNameByMediaFileId(pathToData, fileNameOrig, origId);

            try
            {
                FileInfo fi = new FileInfo(fileName);
                return fi.Exists && fi.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary> Получить имя файла по имени файла относительно директории с данными или абсолютное имя файла с оригинальным IDом.
        /// </summary>
        /// <remarks> 
        /// Если fileNameOrig начинается на символ "~\", то вернет путь относительно pathToMediaDirectory.
        /// </remarks>
        /// <param name="pathToMediaDirectory">Путь к каталогу Data</param>
        /// <param name="fileNameOrig">Имя файла отночительно каталога Data или полное</param>
        /// <param name="mediaOriginalID">Если этот параметр установлен, то вернутся оригинальные файлы (содержат в имени ID)</param>
        private static string ResolveFileNameByMediaFileId(string pathToMediaDirectory, string fileNameOrig,
            long? mediaOriginalID)
        {
            string fileName;
            if (fileNameOrig?.StartsWith("~\\") == true)
            {
                if (!string.IsNullOrEmpty(pathToMediaDirectory))
                    fileName =
                        Path.Combine(pathToMediaDirectory,
                            FileUtils.GetValidatedFilePath(
                                fileNameOrig.Substring("~\\".Length)));
                else
                    fileName = null;
            } 
            else
                fileName = fileNameOrig;

            // With an original ID, the ID in parentheses goes between base name and extension. For
            // example, base name a, extension .jpg and ID 42 give a(42).jpg in the same directory.
            if (mediaOriginalID.HasValue && !string.IsNullOrEmpty(fileName))
            {
                string path = Path.GetDirectoryName(fileName);
                string path1 = FileUtils.GetFileNameWithoutExtension(fileName);
                string pathExt = FileUtils.GetExtension(fileName);
                string id = string.Format("({0})", mediaOriginalID);

               return Path.Combine(path, path1 + id + pathExt);
            }
            return fileName;
        }
    }

    [SQLiteFunction(Name = "SEARCH_BYTES", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class SearchBytesFunction : SQLiteFunction
    {
        /// <summary>
        /// Returns the 0-based offset of the first occurrence of the second blob in the first, or
        /// -1 if there is none.
        /// </summary>
        public override object Invoke(object[] args)
        {
            
            if (args.Length != 2)
                return null;
    
            byte[] haystack = args[0] as byte[];
            // A null or non-blob argument is not found (-1), like a needle that does not occur.
            if (haystack == null)
                return -1;
    
            byte[] needle = args[1] as byte[];
            if (needle == null)
                return -1;
    
            return Search(haystack, needle);
           
        }
    
        /// <summary>
        /// Tries every start offset from 0 to haystack length minus needle length. For haystack 01
        /// 02 03 04 and needle 03 04 the match is at 2. An empty needle matches at 0, and a needle
        /// longer than the haystack skips the loop and gives -1.
        /// </summary>
        private static int Search(byte[] haystack, byte[] needle)
        {
            for (int h = 0; h <= haystack.Length - needle.Length; h++)
            {
                if (Match(haystack, needle, h))
                    return h;
            }
            return -1;
        }
    
        private static bool Match(byte[] haystack, byte[] needle, int start)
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
