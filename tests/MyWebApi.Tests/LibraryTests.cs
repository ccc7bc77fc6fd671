/*
 * Checks two library pieces without a host. IntEncryptor must round-trip its values and reject bad
 * input. myObjectPool must block at its maximum and recover from a failing creator.
 */
#nullable disable
using Daldavik.Lib;
using Daldavik.Services;
using Xunit;

namespace MyWebApi.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void IntEncryptor_reads_back_what_it_makes()
        {
            var encryptor = new IntEncryptor("key");
            // Two encryptions of the same pair differ, yet both read back. -7 and int.MaxValue
            // cover a negative value and the largest one.
            string first = encryptor.EncryptInts(-7, int.MaxValue);
            string second = encryptor.EncryptInts(-7, int.MaxValue);
            Assert.NotEqual(first, second);
            Assert.Equal((-7, int.MaxValue), encryptor.DecryptInts(first));
            Assert.Equal((-7, int.MaxValue), encryptor.DecryptInts(second));
            // Empty and non-Base64 input both raise InvalidDataException.
            Assert.Throws<InvalidDataException>(() => encryptor.DecryptInts(""));
            Assert.Throws<InvalidDataException>(() => encryptor.DecryptInts("not base64!"));
        }

        [Fact]
        public async Task myObjectPool_waits_at_its_maximum_for_a_release()
        {
            // With minimum 0 and maximum 1, the second Acquire must block while the only object is
            // held.
            var pool = new myObjectPool<object>(() => new object(), 0, 1);
            var held = pool.Acquire();
            var waiting = Task.Run(pool.Acquire);
            // 200 ms lets the waiting Acquire run far enough to block.
            await Task.Delay(200);
            Assert.False(waiting.IsCompleted);
            pool.Release(held);
            // The released object itself is handed to the waiter.
            Assert.Same(held, await waiting.WaitAsync(TimeSpan.FromSeconds(5)));

            // A creator that fails once leaves the pool its whole capacity
            int made = 0;
            var failing = new myObjectPool<object>(() => made++ == 0 ? throw new InvalidOperationException() : new object(), 0, 1);
            Assert.Throws<InvalidOperationException>(() => failing.Acquire());
            // The second creation succeeds, so the failed first one did not keep the single slot.
            Assert.NotNull(await Task.Run(failing.Acquire).WaitAsync(TimeSpan.FromSeconds(5)));
        }
    }
}
