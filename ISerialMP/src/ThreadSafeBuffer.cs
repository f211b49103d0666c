/*
 * Lets several threads append, read, search and remove bytes in one growable list. Every member
 * takes the same one-slot semaphore for its whole body and releases it in finally. Readers get
 * copies (ToArray, TakeRange) or single values, so no outside caller touches the list while
 * another thread holds the lock. Most members swallow exceptions and fall back to a default:
 * nothing added or removed, an empty array, -1 or 0. Out-of-range indexes in Get and in the
 * indexer setter are the exception and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ISerialMP
{
    public class ThreadSafeBuffer
    {
        /// <summary>
        /// With a count of 1 and a maximum of 1 it works as a mutex. It is not reentrant, so a
        /// member holding it must not call another member that locks.
        /// </summary>
        private SemaphoreSlim lockBuffer = new SemaphoreSlim(1, 1);
        protected List<byte> list = new List<byte>();

        public ThreadSafeBuffer() { }

        public int Count
        {
            get
            {
                lockBuffer.Wait();
                try
                {
                    return list.Count;
                }
                catch
                {
                    return list.Count;
                }
                finally { lockBuffer.Release(); }
            }
        }
        public void AddRange(byte[] b)
        {
            lockBuffer.Wait();
            try
            {
                list.AddRange(b);
            }
            catch (Exception ex) { }
            finally { lockBuffer.Release(); }
        }

        public void Add(byte[] src, int start, int length)
        {
            lockBuffer.Wait();
            try
            {
                // Clamps the copy to the end of src. For example, start 2, length 10 and
                // src.Length 5 give r = 3, copying src[2] to src[4]. A start past src.Length gives
                // a negative r, and nothing is added.
                int r = (start + length) < src.Length ? length : src.Length - start;
                for (int i = 0; i < r; i++)
                {
                    list.Add(src[start + i]);
                }
            }
            catch (Exception ex) { }
            finally { lockBuffer.Release(); }
        }

        public void RemoveAt(int index)
        {
            lockBuffer.Wait();
            try
            {
                // An index at or past Count is ignored. A negative index throws inside the try and
                // is swallowed, leaving the list unchanged.
                if (index < list.Count)
                    list.RemoveAt(index);
            }
            catch (Exception ex) { }
            finally { lockBuffer.Release(); }
        }

        public byte[] ToArray()
        {

            lockBuffer.Wait();
            try
            {
                return list.ToArray();
            }
            catch { return list.ToArray(); }
            finally { lockBuffer.Release(); }
        }

        public void Clear()
        {
            lockBuffer.Wait();
            try
            {
                list.Clear();
            }
            catch (Exception ex) { }
            finally { lockBuffer.Release(); }
        }

        /// <summary>
        /// Retrieves a range from the list.
        /// </summary>
        /// <param name="start">The starting position of the retrieved range</param>
        /// <param name="requested">The requested count of items</param>
        /// <returns>The retrieved values. It could be that the values retrieved are less than the requested amount. It may be zero</returns>
        public byte[] TakeRange(int start, int requested)
        {
            // Starts empty, so any failure inside the lock returns a zero-length array and leaves
            // the list untouched.
            byte[] ret = new byte[0];
            lockBuffer.Wait();
            try
            {
                // Shortens the request at the end of the list. With Count 10, start 2 and
                // requested 5, count is 5. With Count 6, count is 6 - 2 = 4. A start past Count
                // gives a negative count, which throws and is swallowed.
                int count = list.Count > (start + requested) ? requested : (list.Count - start);
                ret = list.GetRange(start, count).ToArray();
                // Removing the range makes this a take: the returned bytes leave the buffer, and
                // the bytes after them shift down to start.
                list.RemoveRange(start, count);
            }
            catch (Exception ex) { }
            finally { lockBuffer.Release(); }
            return ret;
        }

        public byte Get(int index)
        {
            // Returned as 0 when a non-range exception is swallowed. An out-of-range index throws
            // to the caller, after finally has released the lock.
            byte r = 0;
            lockBuffer.Wait();
            try
            {
                r = list[index];
            }
            catch (Exception ex) when (ex is not ArgumentOutOfRangeException) { }
            finally { lockBuffer.Release(); }
            return r;
        }

        public byte this[int index]
        {
            get
            {
                // Calls Get without locking here, because Get takes the semaphore itself and a
                // second Wait on the same thread would block forever.
                return Get(index);
            }
            set
            {
                lockBuffer.Wait();
                try
                {
                    list[index] = value;
                }
                catch (Exception ex) when (ex is not ArgumentOutOfRangeException) { }
                finally { lockBuffer.Release(); }
            }
        }

        public int IndexOf(byte value)
        {
            // Stays -1 both when the value is absent and when the search fails.
            int r = -1;
            lockBuffer.Wait();
            try
            {
                r = list.IndexOf(value);
            }
            catch (Exception ex) { }
            finally { lockBuffer.Release(); }
            return r;
        }
    }
}
