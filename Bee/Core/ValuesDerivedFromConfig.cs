using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bee.Core
{
    // The ValuesDerivedFromConfig class can store input values until we need to derive various values based on configuration.
    // It decouples building up the build graph from needing to know which platform you are targeting, or what architecture.
    public class ValuesDerivedFromConfig<TValue, TConfig> : IEnumerable<Func<TConfig, IEnumerable<TValue>>>
    {
        private readonly FreezableList<Func<TConfig, IEnumerable<TValue>>> _storage = new FreezableList<Func<TConfig, IEnumerable<TValue>>>();

        public void Add(params TValue[] values)
        {
            // The params array is captured by reference, so later changes to the caller's array
            // show up when the values are read.
            _storage.Add(_ => values);
        }

        public void Add(IEnumerable<TValue> values)
        {
            // The sequence is enumerated again on every call to For, so lazy or changing sources
            // yield their values as of that moment.
            _storage.Add(_ => values.ToArray());
        }

        public void Add(Func<TConfig, TValue> valuesDependingOnConfig)
        {
            _storage.Add(config => new[] { valuesDependingOnConfig(config) });
        }

        public void Add(Func<TConfig, IEnumerable<TValue>> valuesDependingOnConfig)
        {
            _storage.Add(valuesDependingOnConfig);
        }

        public IEnumerable<TValue> For(TConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config), "Configuration object cannot be null.");

            // Values come back in the order they were added, and the result is lazy, so the
            // functions run only when it is enumerated.
            return this.SelectMany(valueFunc => valueFunc(config));
        }

        public IEnumerator<Func<TConfig, IEnumerable<TValue>>> GetEnumerator()
        {
            return _storage.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _storage.GetEnumerator();
        }
    }
}
