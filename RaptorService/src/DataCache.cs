/*
 * Wraps a named MemoryCache capped at 25 MB and polled every two minutes. It holds images, events,
 * scanner modes, mode-switch markers and arbitrary objects under string keys made of a prefix plus
 * an id, so image 7 and event 7 become "Image7" and "Event7" and don't collide. Each entry gets a
 * default CacheItemPolicy, which sets no expiration, so entries leave only through the memory
 * limit, Remove or Dispose. Getters return null for absent or evicted keys. A mode switch is a
 * one-shot flag: AddModeSwitchToCache sets it and CheckModeSwitchFromCache consumes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Collections.Specialized;

namespace RaptorService
{
    public class DataCache : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        MemoryCache _datacache = null;

        public DataCache()
        {
            _datacache = new MemoryCache("DataCache", new NameValueCollection
            {
                { "cacheMemoryLimitMegabytes", "25" },
                { "physicalMemoryLimitPercentage", "0" },
                { "pollingInterval", "00:02:00" }
            });
        }

        public object GetImageFromCache(uint image_id)
        {
            return _datacache.Get("Image" + image_id.ToString());
        }

        public void AddObjectToCache(string object_tag, object obj)
        {
            log.Info(String.Format("Adding generic object to cache. tag: {0}, cache size {1}", object_tag, _datacache.GetCount()));
            // Set overwrites any entry already stored under the same tag.
            _datacache.Set(object_tag, obj, new CacheItemPolicy());
        }

        public object GetObjectFromCache(string object_tag)
        {
            return _datacache.Get(object_tag);
        }

        public void AddImageToCache(uint image_id, object img_data)
        {
            log.Info(String.Format("Adding image to cache. id: {0}, cache size {1}", image_id, _datacache.GetCount()));
            _datacache.Set("Image" + image_id.ToString(), img_data, new CacheItemPolicy());
        }
        

        public object GetEventFromCache(uint event_id)
        {
            return _datacache.Get("Event" + event_id.ToString());
        }

        public void AddEventToCache(uint event_id, object event_data)
        {
            log.Info(String.Format("Adding event to cache. id: {0}, cache size {1}", event_id, _datacache.GetCount()));
            _datacache.Set("Event" + event_id.ToString(), event_data, new CacheItemPolicy());
        }

        public void AddEventToCache(WebsocketEventData event_data)
        {
            log.Info(String.Format("Adding event to cache. id: {0}, cache size {1}", event_data.event_ids.this_id, _datacache.GetCount()));
            // Uses the same key as AddEventToCache(uint) for this_id, so either overload replaces
            // what the other stored.
            _datacache.Set("Event" + (event_data.event_ids.this_id).ToString(), event_data, new CacheItemPolicy());
        }

        public void AddModeToCache(uint scanner_id, String mode)
        {
            log.Info(String.Format("Adding Scanner Mode to cache. id: {0} mode: {1}, cache size {2}", scanner_id.ToString(), mode, _datacache.GetCount()));
            _datacache.Set("ScannerMode" + scanner_id.ToString(), mode, new CacheItemPolicy());

        }
        public String GetModeFromCache(uint scanner_id)
        {
            log.Info(String.Format("Getting Scanner Mode from cache. id: {0} cache size {1}", scanner_id.ToString(), _datacache.GetCount()));
            // The cast yields null when no mode is cached for this scanner.
            return (String)_datacache.Get("ScannerMode" + scanner_id.ToString());
        }
        public void AddModeSwitchToCache(uint scanner_id)
        {
            log.Info(String.Format("Adding Mode Switch to cache. id: {0}, cache size {1}", scanner_id.ToString(), _datacache.GetCount()));
            // The value is a placeholder object; only whether the key exists is checked later.
            _datacache.Set("ModeSwitch" + scanner_id.ToString(), new object(), new CacheItemPolicy());

        }
        public bool CheckModeSwitchFromCache(String scanner_id )
        {
            log.Info(String.Format("Checking Mode Switch in Cache. id: {0}, cache size {1}", scanner_id, _datacache.GetCount()));
            // Remove takes the entry in one call, so of two concurrent callers only one sees true.
            if (_datacache.Remove("ModeSwitch" + scanner_id) != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Builds the same key as the string overload, since uint 7 and "7" both give
        /// "ModeSwitch7".
        /// </summary>
        public bool CheckModeSwitchFromCache( uint scanner_id)
        {
            return CheckModeSwitchFromCache(scanner_id.ToString());
        }

        public void Dispose()
        {
            // Releases the MemoryCache together with every entry it still holds.
            _datacache.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
