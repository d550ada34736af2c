using System;
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    /// <summary>
    /// One journal operation on one object, with its changed values by property name.
    /// </summary>
    public class JournalChanges
    {
        /// <summary>
        /// Таблица журнала
        /// </summary>
        public String TableName { get; set; }

        /// <summary>
        /// Тип операции
        /// </summary>
        public OperationType OperationType { get; set; }

        /// <summary>
        /// Код объекта
        /// </summary>
        public Int64 ObjectId { get; set; }

        /// <summary>
        /// UID объекта, если есть
        /// </summary>
        public Guid? UID { get; set; }

        /// <summary>
        /// Набор пар (Название свойства/значение свойства)
        /// </summary>
        public Dictionary<String, Object> ValuesData { get; set; }
    }
}
