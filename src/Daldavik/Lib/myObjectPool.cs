/*
 * A bounded pool that hands out reusable T instances made by a supplied factory, guarded by one
 * lock. The constructor queues minInstances objects up front. Acquire returns a queued object if
 * one is available. Otherwise it creates a new one while the created total is below maxInstances,
 * and failing both it waits on the lock until Release enqueues an item and pulses a waiter.
 */
#nullable disable
namespace Daldavik.Lib
{
    public class myObjectPool<T> where T : class
    {
        private readonly Queue<T> _objects;
        private readonly Func<T> _objectCreator;
        private readonly int _minInstances;
        private readonly int _maxInstances;
        /// <summary>
        /// Counts instances created so far, both idle and handed out; Acquire compares it with
        /// _maxInstances before creating another.
        /// </summary>
        private int _currentCount;
        private readonly object _lock = new();

        public myObjectPool(Func<T> objectGenerator, int minInstances, int maxInstances)
        {
            // For example, min 2 and max 5 passes, but min 0 and max 0 is rejected because the
            // pool could then never hand anything out.
            if (minInstances < 0 || maxInstances <= 0 || minInstances > maxInstances)
            {
                throw new ArgumentException("Invalid min and max instance values.");
            }

             _objectCreator  = objectGenerator ?? throw new ArgumentNullException(nameof(objectGenerator));
            _minInstances = minInstances;
            _maxInstances = maxInstances;
            _objects = new Queue<T>();
            // Pre-create the minimum number of objects
            for (int i = 0; i < _minInstances; i++)
            {
                _objects.Enqueue(_objectCreator());
            }
            _currentCount = _minInstances;
        }

        public T Acquire()
        {
            lock (_lock)
            {
                while (true)
                {
                    if (_objects.Count > 0)
                    {
                        return _objects.Dequeue();
                    }

                    if (_currentCount < _maxInstances)
                    {
                        // The slot is claimed before the factory runs, and the catch gives it back
                        // so a throwing factory does not permanently shrink the pool's capacity.
                        _currentCount++;
                        try
                        {
                            return _objectCreator();
                        }
                        catch
                        {
                            _currentCount--;
                            throw;
                        }
                    }

                    // Wait releases _lock while blocked and reacquires it before the loop
                    // re-checks the queue and the count.
                    Monitor.Wait(_lock);
                }
            }
        }

        public void Release(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (_lock)
            {
                
                _objects.Enqueue(item);
                // Pulse wakes one thread blocked in Acquire, which then finds this item in the
                // queue.
                Monitor.Pulse(_lock);
            }
        }
    }
}
