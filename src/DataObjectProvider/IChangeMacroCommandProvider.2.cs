namespace FTM.Data.DF.DataObjectProvider
{
  /// <summary>
  /// IChangeMacroCommandProvider
  /// Интерфейс доступа к СУБД для Макрокоманд
  /// </summary>
  public interface IChangeMacroCommandProvider : IDataObjectProvider
  {
    /// <summary>
    /// Пометить Макрокоманду как "Скрыта" 
    /// (Игнорируется в истории "предыдущих" и "последующих" операций)
    /// </summary>
    bool SetIsHidden(int id, bool hidden = true);

    /// <summary>
    /// Пометить Макрокоманду как "Удалена"
    /// Физическое удаление зависимостей и самой записи - потом
    /// </summary>
    bool SetDeleted(int id);

    /// <summary>
    /// Удалить все "Неиспользуемые" Макрокоманды
    /// </summary>
    bool DeleteEmpty();
  }
}
