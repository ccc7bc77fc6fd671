/*
 * Adapts a generic object pool to IServicePool and fills it with DBService instances on the "DB"
 * connection string. The pool is sized by DBPool:MinInstances and DBPool:MaxInstances.
 */
#nullable disable
using Daldavik.Lib;
using MyWebApi.IServices;

namespace MyWebApi.Services
{
    public class DBServicePool : IServicePool<IDBService>
    {
        private readonly myObjectPool<IDBService> _pool;

        public DBServicePool(IConfiguration config)
        {
            string connectionString = config.GetConnectionString("DB");
            // Each instance is given this pool, so its own Release call comes back here.
            _pool = new myObjectPool<IDBService>(() => new DBService(connectionString, this),
                config.GetValue<int>("DBPool:MinInstances"), config.GetValue<int>("DBPool:MaxInstances"));
        }

        public IDBService Acquire()
        {
            return _pool.Acquire();
        }

        public void Release(IDBService item)
        {
            _pool.Release(item);
        }
    }
}
