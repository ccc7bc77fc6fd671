/*
 * Lends out items with Acquire; each one must come back through Release.
 */
#nullable disable
namespace MyWebApi.IServices
{
    public interface IServicePool<T>
    {
        T Acquire();
        void Release(T item);
    }
}
