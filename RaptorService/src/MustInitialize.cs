/*
 * Abstract base whose only constructor requires a parent of type T, kept in _parent.
 */
namespace RaptorService
{
    public abstract class MustInitialize<T>
    {
        protected T _parent;
        public MustInitialize(T parent)
        {
            this._parent = parent;
        }
    }
}
