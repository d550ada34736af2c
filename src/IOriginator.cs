/*
 * Memento originator: saves its state as a T and restores it from one.
 */
namespace FTM.Data.DF
{
    public interface IOriginator<T>
    {
        void SetMemento(T memento);
        T CreateMemento();
    }
}
