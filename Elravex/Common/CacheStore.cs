/*
 * Holds key/value pairs with a per-entry expiry time in a dictionary guarded by one lock. SetCache
 * adds or updates an entry and starts the expiry timer on first use. GetCache returns a value only
 * while its expiry time is in the future, and evicts the entry otherwise. A timer sweep removes
 * expired entries even if they are never read again. Clear empties the store and stops the timer
 * until the next SetCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Elravex.Common
{
    /// <summary>
    /// 保存的类型
    /// </summary>
    public class CacheItem<TKey, TValue>
    {
        /// <summary>
        /// Key
        /// </summary>
        public TKey Key
        {
            get;
            set;
        }
        /// <summary>
        /// Value
        /// </summary>
        public TValue Value
        {
            get;
            set;
        }
        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime ExpireTime
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 内存缓存（线程安全）
    /// </summary>
    /// <typeparam name="TKey">键值的类型</typeparam>
    /// <typeparam name="TValue">存储的类型</typeparam>
    public class ThreadSafeMemCache<TKey, TValue>
    {
        /// <summary>
        /// Used as minutes, so both DefaultExpire and the default CheckInterval come to 30 minutes.
        /// </summary>
        public const int kDefaultExpireTime = 30;

        /// <summary>
        /// Each CacheItem repeats its own key so the expiry sweep can remove it while walking only
        /// the values.
        /// </summary>
        private readonly Dictionary<TKey, CacheItem<TKey, TValue>> _cacheStore = new Dictionary<TKey, CacheItem<TKey, TValue>>();
        // 线程安全锁
        private readonly object _storeLock = new object();
        // 过期检查计时器
        private Timer _checkTimer;

        public static TimeSpan DefaultExpire = TimeSpan.FromMinutes(kDefaultExpireTime);

        /// <summary>
        /// 自动检查过期的时间间隔
        /// </summary>
        public TimeSpan CheckInterval
        {
            get;
            set;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public ThreadSafeMemCache()
        {
            // The timer reads CheckInterval once, when it is created. A new interval only takes
            // effect if it is set before the first SetCache, or after Clear.
            CheckInterval = TimeSpan.FromMinutes(kDefaultExpireTime);
        }

        // 析构时关闭计时器
        ~ThreadSafeMemCache()
        {
            StopCheck();
        }

        // 启动计时器
        private void StartCheck()
        {
            if (_checkTimer == null)
            {
                // The first sweep runs 3000 ms after creation, then every CheckInterval; with the
                // default that is 30 × 60 000 = 1 800 000 ms. The callback runs on a thread-pool
                // thread, which is why CheckExpire takes the lock.
                _checkTimer = new Timer(this.CheckExpire, null, 3000, (int)CheckInterval.TotalMilliseconds);
            }
        }

        // 检查是否过期
        private void CheckExpire(object state)
        {
            lock (_storeLock)
            {
                // http://stackoverflow.com/questions/604831/collection-was-modified-enumeration-operation-may-not-execute
                foreach (var item in _cacheStore.Values.ToList())
                {
                    // An entry whose expiry equals the current time already counts as expired,
                    // matching the strict greater-than test in GetCache.
                    if (item.ExpireTime <= DateTime.Now)
                    {
                        _cacheStore.Remove(item.Key);
                    }
                }
            }
        }

        // 关闭计时器
        private void StopCheck()
        {
            if (_checkTimer != null)
            {
                _checkTimer.Dispose();
                _checkTimer = null;
            }
        }

        /// <summary>
        /// 缓存一个值
        /// </summary>
        /// <param name="key">缓存的key</param>
        /// <param name="value">缓存的值</param>
        /// <param name="expireTime">过期的时间</param>
        public void SetCache(TKey key, TValue value, DateTime expireTime)
        {
            lock (_storeLock)
            {
                // Starting the timer under the lock keeps two concurrent first calls from creating
                // two timers.
                StartCheck();
                if (_cacheStore.ContainsKey(key))
                {
                    // An existing key keeps its CacheItem object; only its value and expiry change
                    // in place.
                    _cacheStore[key].Value = value;
                    _cacheStore[key].ExpireTime = expireTime;
                }
                else
                {
                    var item = new CacheItem<TKey, TValue>
                    {
                        Key = key,
                        Value = value,
                        ExpireTime = expireTime
                    };

                    _cacheStore.Add(key, item);
                }
            }
        }

        /// <summary>
        /// 获取缓存的值
        /// </summary>
        /// <param name="key">缓存的key</param>
        /// <returns>缓存的值</returns>
        public TValue GetCache(TKey key)
        {
            lock (_storeLock)
            {
                // 检查缓存是否存在
                if (_cacheStore.ContainsKey(key))
                {
                    var item = _cacheStore[key];
                    // 缓存没有过期
                    if (item.ExpireTime > DateTime.Now)
                    {
                        return item.Value;
                    }

                    // An expired entry found on read is evicted at once rather than waiting for
                    // the timer sweep.
                    _cacheStore.Remove(key);
                }
            }

            // Missing and expired keys both yield default(TValue), for example null or 0, which
            // cannot be told apart from a stored default value.
            return default(TValue);
        }

        /// <summary>
        /// 检查key是否存在
        /// </summary>
        /// <param name="key">检查的key</param>
        /// <returns>存在返回true，否则false</returns>
        public bool ContainsKey(TKey key)
        {
            return _cacheStore.ContainsKey(key);
        }

        /// <summary>
        /// 获取所有的key
        /// </summary>
        public System.Collections.Generic.ICollection<TKey> Keys
        {
            // Returns the dictionary's own key collection, which reflects later changes, not a
            // copy.
            get { return _cacheStore.Keys; }
        }

        /// <summary>
        /// 获取所有的值
        /// </summary>
        public System.Collections.Generic.ICollection<TValue> Values
        {
            get
            {
                lock (_storeLock)
                {
                    // The copy is taken under the lock, so callers can enumerate it while the
                    // cache keeps changing.
                    return _cacheStore.Values.Select(p => p.Value).ToList();
                }
            }
        }

        /// <summary>
        /// 清空所有的缓存
        /// </summary>
        public void Clear()
        {
            lock (_storeLock)
            {
                _cacheStore.Clear();
                // With the timer disposed and set to null, the next SetCache creates a new one.
                StopCheck();
            }
        }

        /// <summary>
        /// 缓存的条目
        /// </summary>
        public int Count
        {
            get { return _cacheStore.Count; }
        }
    }
}
