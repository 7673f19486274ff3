using System;
using System.Collections.Generic;
using System.Linq;

namespace Runtime.Modules.TagsEngine
{
    public enum TagQuality
    {
        GOOD,
        BAD
    }

    /// <summary>
    /// A tag of the runtime with its last value; a new tag has no value and quality BAD.
    /// </summary>
    public class RuntimeTag
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string DataType { get; set; }
        public object Value { get; set; }
        public TagQuality Quality { get; set; } = TagQuality.BAD;
    }

    /// <summary>
    /// The runtime's shared tags: every module reads and writes them here, and subscribers are told of each update.
    /// </summary>
    public class TagManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, RuntimeTag> _tags = new Dictionary<string, RuntimeTag>();
        private readonly Dictionary<string, List<Action<string, object, TagQuality>>> _subscribers =
            new Dictionary<string, List<Action<string, object, TagQuality>>>();

        public void AddTag(string name, string address, string dataType)
        {
            lock (_lock)
                _tags[name] = new RuntimeTag { Name = name, Address = address, DataType = dataType };
        }

        public List<string> GetTagNames()
        {
            lock (_lock)
                return _tags.Keys.ToList();
        }

        public RuntimeTag GetTag(string name)
        {
            lock (_lock)
                return _tags.TryGetValue(name, out var tag) ? tag : null;
        }

        /// <summary>
        /// Stores the value and quality and calls the tag's subscribers; false for an unknown tag.
        /// </summary>
        public bool UpdateTagValue(string name, object value, TagQuality quality)
        {
            Action<string, object, TagQuality>[] callbacks;
            lock (_lock)
            {
                if (!_tags.TryGetValue(name, out var tag))
                    return false;
                tag.Value = value;
                tag.Quality = quality;
                callbacks = _subscribers.TryGetValue(name, out var list) ? list.ToArray() : new Action<string, object, TagQuality>[0];
            }

            foreach (var callback in callbacks)
                callback(name, value, quality);
            return true;
        }

        /// <summary>
        /// Calls the callback on each update of the tag until the returned subscription is disposed.
        /// </summary>
        public IDisposable Subscribe(string name, Action<string, object, TagQuality> callback)
        {
            lock (_lock)
            {
                if (!_subscribers.TryGetValue(name, out var list))
                    _subscribers[name] = list = new List<Action<string, object, TagQuality>>();
                list.Add(callback);
                return new Subscription(() =>
                {
                    lock (_lock)
                        list.Remove(callback);
                });
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _unsubscribe;

            public Subscription(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                _unsubscribe();
            }
        }
    }
}
